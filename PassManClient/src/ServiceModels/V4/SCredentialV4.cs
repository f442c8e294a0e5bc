/*
 * Credential model with public fields for string-valued custom fields, attachments, tags, access
 * flags, comment prompts and a usage comment. The constructor creates each collection and the
 * prompts object, so of its own reference fields only UsageComment starts null.
 */
using System;
using System.Collections.Generic;

namespace PassMan.Client.ServiceModels.V4 {
  public class SCredentialV4 : CredentialServiceModel {
    public Dictionary<string, string> CustomUserFields;
    public Dictionary<string, string> CustomApplicationFields;
    public List<SAttachment> Attachments;
    public List<STag> Tags;
    public bool HasModifyEntriesAccess;
    public bool HasViewEntryContentsAccess;
    public SCommentPrompt CommentPrompts;
    public String UsageComment;

    public SCredentialV4() {
      this.CustomUserFields = new Dictionary<string, string>();
      this.CustomApplicationFields = new Dictionary<string, string>();
      this.Attachments = new List<SAttachment>();
      this.Tags = new List<STag>();
      this.CommentPrompts = new SCommentPrompt();
    }
  }
}
