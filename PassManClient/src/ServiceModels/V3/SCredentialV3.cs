/*
 * Credential model whose custom user and application field values are raw byte arrays; the
 * constructor creates both dictionaries empty, so they start non-null.
 */
using System;
using System.Collections.Generic;

namespace PassMan.Client.ServiceModels.V3 {
  public class SCredentialV3 : CredentialServiceModel {
    public Dictionary<string, byte[]> CustomUserFields;
    public Dictionary<string, byte[]> CustomApplicationFields;
    public bool HasModifyEntriesAccess;
    public bool HasViewEntryContentsAccess;
    public String UsageComment;

    public SCredentialV3() {
      this.CustomUserFields = new Dictionary<string, byte[]>();
      this.CustomApplicationFields = new Dictionary<string, byte[]>();
    }
  }
}
