/*
 * Declares the data shapes passed to and from the service: remove and search arguments, credential
 * and group trees, server and account info, access rows, offline packages and a password policy.
 * Groups form a tree through Children and hold their Credentials. Derived group types redeclare
 * both with new to give them their own element types, which gives them storage separate from the
 * base members. The plain models use properties, while the V3 and V4 models use public fields,
 * with V3 storing custom field values as byte arrays and V4 as strings.
 */
using System;
using System.Collections.Generic;

namespace PassMan.Client {
  public class RemoveOpArguments {
    /// <summary>
    /// Nullable, so the choice can be left unset.
    /// </summary>
    public DeletionType? Action {
      get; set;
    }

    public string Comment {
      get; set;
    }
  }

  /// <summary>
  /// Values are pinned to 0 and 1, so the numeric form of each choice does not depend on member
  /// order.
  /// </summary>
  public enum DeletionType {
    Archive = 0,
    Delete = 1
  }
}

namespace PassMan.Client.ServiceModels {
  public class SearchArguments {
    public string Search {
      get; set;
    }
  }

  /// <summary>
  /// Abstract, so only derived group types can be created; it carries the members shared by every
  /// group version.
  /// </summary>
  public abstract class CredentialGroupServiceModel {
    public Guid Id {
      get; set;
    }

    public string Name {
      get; set;
    }

    /// <summary>
    /// Non-nullable, so a group whose parent was never set holds Guid.Empty.
    /// </summary>
    public Guid ParentId {
      get; set;
    }

    public string Notes {
      get; set;
    }

    public DateTimeOffset Created {
      get; set;
    }

    public DateTimeOffset Modified {
      get; set;
    }

    public DateTimeOffset? Expires {
      get; set;
    }

    /// <summary>
    /// Derived types hide this and Credentials with new members; a value set through the derived
    /// member is not seen through the base one, nor the reverse.
    /// </summary>
    public List<CredentialGroupServiceModel> Children {
      get; set;
    }

    public List<CredentialServiceModel> Credentials {
      get; set;
    }
  }

  public class SAboutServer {
    public string ServerVersion {
      get; set;
    }

    public string NetVersion {
      get; set;
    }

    public string OsVersion {
      get; set;
    }

    public string PortSettings {
      get; set;
    }

    public string DnsInformation {
      get; set;
    }

    public string Ping {
      get; set;
    }
  }

  /// <summary>
  /// Any of the three ids may be null, while PermissionSetId is always present and holds Guid.Empty
  /// when unset.
  /// </summary>
  public class SAccessRow {
    public Guid? UserId {
      get; set;
    }

    public Guid? RoleId {
      get; set;
    }

    public Guid? ZoneId {
      get; set;
    }

    public Guid PermissionSetId {
      get; set;
    }

    public DateTimeOffset? AccessExpiry {
      get; set;
    }
  }

  public class SAccountInfo {
    public String Username {
      get; set;
    }
  }

  /// <summary>
  /// Pairs an item of any type T with a comment text.
  /// </summary>
  public class SActionCommentRequiredWrapper<T> {
    public T Item {
      get; set;
    }

    public String Comment {
      get; set;
    }
  }

  public class SAttachmentInfo {
    public Guid CredentialObjectId {
      get; set;
    }

    public Guid AttachmentId {
      get; set;
    }
    public string FileName {
      get; set;
    }

    public long FileSize {
      get; set;
    }
  }

  public class SClientConfig {
    public bool? HasConfig {
      get; set;
    }

    public string Name {
      get; set;
    }

    public string ConfigXml {
      get; set;
    }

    public bool? EnableTriggers {
      get; set;
    }
  }

  public class SCommentAction {
    public string ActionName {
      get; set;
    }
  }

  public class SCredential : CredentialServiceModel {
    public Dictionary<string, string> CustomUserFields {
      get; set;
    }

    public Dictionary<string, string> CustomApplicationFields {
      get; set;
    }

    public List<SAttachmentInfo> Attachments {
      get; set;
    }

    public List<STag> Tags {
      get; set;
    }

    public bool HasModifyEntriesAccess {
      get; set;
    }

    public bool HasViewEntryContentsAccess {
      get; set;
    }

    public bool HasViewEntryPasswordAccess {
      get; set;
    }

    public bool HasViewTOTPAccess {
      get; set;
    }

    public bool HasModifyTOTPAccess {
      get; set;
    }

    public SCommentPrompt CommentPrompts {
      get; set;
    }

    /// <summary>
    /// Every collection and the prompt object start empty, so a new instance can be enumerated
    /// without null checks.
    /// </summary>
    public SCredential() {
      this.CustomUserFields = new Dictionary<string, string>();
      this.CustomApplicationFields = new Dictionary<string, string>();
      this.Attachments = new List<SAttachmentInfo>();
      this.Tags = new List<STag>();
      this.CommentPrompts = new SCommentPrompt();
    }
  }

  public class SCredentialGroup : CredentialGroupServiceModel {
    public Dictionary<string, string> CustomUserFields {
      get; set;
    }

    public Dictionary<string, string> CustomApplicationFields {
      get; set;
    }

    /// <summary>
    /// Hides the base Children with a list of the derived group type, as Credentials below does for
    /// credentials.
    /// </summary>
    public new List<SCredentialGroup> Children {
      get; set;
    }

    public new List<SCredential> Credentials {
       get; set;
    }
    public List<STag> Tags {
      get; set;
    }

    public bool HasModifyEntriesAccess {
      get; set;
    }

    public bool HasViewEntryContentsAccess {
      get; set;
    }

    public SCommentPrompt CommentPrompts {
      get; set;
    }

    /// <summary>
    /// Unlike SCredential, Children and Credentials are not created here and stay null until
    /// assigned.
    /// </summary>
    public SCredentialGroup() {
      this.CustomUserFields = new Dictionary<string, string>();
      this.CustomApplicationFields = new Dictionary<string, string>();
      this.Tags = new List<STag>();
      this.CommentPrompts = new SCommentPrompt();
    }
  }

  public class SCredentialGroupSearchResult {
    public Guid Id {
      get; set;
    }

    public string Name {
      get; set;
    }

    public string FullPath {
      get; set;
    }
  }

  public class SCredentialIdentifiers {
    public Guid Id {
      get;set;
    }

    public string Name {
      get; set;
    }

    public string Username {
      get; set;
    }

    public string Url {
      get; set;
    }

    public string Folder {
      get; set;
    }

    /// <summary>
    /// The only constructor, so every instance is built with all five values; parameter names match
    /// the property names one for one.
    /// </summary>
    public SCredentialIdentifiers(Guid Id, string Name, string Username, string Url, string Folder) {
      this.Id = Id;
      this.Name = Name;
      this.Username = Username;
      this.Url = Url;
      this.Folder = Folder;
    }
  }

  public class SCredentialObjectPermissions {
    public bool Archive {
      get; set;
    }

    public bool Delete {
      get; set;
    }
  }

  public class SCredentialUrl {
    public string Url {
      get; set;
    }

    public string Comment {
      get; set;
    }
  }

  /// <summary>
  /// Bundles a group tree from Root down with its attachments and the moment the package expires.
  /// </summary>
  public class SOfflinePackage {
    public SCredentialGroup Root {
      get; set;
    }

    public IEnumerable<SAttachment> Attachments {
      get; set;
    }

    public DateTimeOffset Expiry {
      get; set;
    }
  }

  public class SOfflinePackageMetadata {
    public int NumberOfCredentials {
      get; set;
    }

    public long AttachmentsSize {
      get; set;
    }

    public TimeSpan? DecryptCredentialEstimate {
      get; set;
    }
  }

  /// <summary>
  /// The minimum counts default to 0 when unset; PasswordMaxLength is nullable, so it can hold no
  /// value at all.
  /// </summary>
  public class SOfflinePasswordPolicy {
    public int PasswordMinLength {
      get; set;
    }

    public int? PasswordMaxLength {
      get; set;
    }

    public int PasswordMinLower {
      get; set;
    }

    public int PasswordMinUpper {
      get; set;
    }

    public int PasswordMinDigits {
      get; set;
    }

    public int PasswordMinSpecial {
      get; set;
    }

    public int PasswordMinVariety {
      get; set;
    }
  }

  /// <summary>
  /// Search results keep matching credentials and groups in two separate sequences.
  /// </summary>
  public class SSearchResults {
    public IEnumerable<SCredentialSearchResult> Credentials {
      get; set;
    }

    public IEnumerable<SCredentialGroupSearchResult> Groups {
      get; set;
    }
  }

  public class STag {
    public string Name {
      get; set;
    }

    public STag() {
    }
  }

  public class SUsageComment {
    public string Comment {
      get; set;
    }
  }
}

namespace PassMan.Client.ServiceModels.V4 {
  /// <summary>
  /// Version 4 group model built from public fields; its Children and Credentials fields hide the
  /// base properties, which stay null when only these are set.
  /// </summary>
  public class SCredentialGroupV4 : CredentialGroupServiceModel {
    public Dictionary<string, string> CustomUserFields;
    public Dictionary<string, string> CustomApplicationFields;
    public List<SAttachment> Attachments;
    public new List<SCredentialGroupV4> Children;
    public new List<SCredentialV4> Credentials;
    public List<STag> Tags;
    public bool HasModifyEntriesAccess;
    public bool HasViewEntryContentsAccess;
    public SCommentPrompt CommentPrompts;
    public String UsageComment;

    /// <summary>
    /// Leaves Children, Credentials and UsageComment null until assigned.
    /// </summary>
    public SCredentialGroupV4() {
      this.CustomUserFields = new Dictionary<string, string>();
      this.CustomApplicationFields = new Dictionary<string, string>();
      this.Attachments = new List<SAttachment>();
      this.Tags = new List<STag>();
      this.CommentPrompts = new SCommentPrompt();
    }
  }
}

namespace PassMan.Client.ServiceModels.V3 {
  /// <summary>
  /// Version 3 group model: custom field values are byte arrays, and there are no attachments,
  /// tags, access flags or comment prompts.
  /// </summary>
  public class SCredentialGroupV3 : CredentialGroupServiceModel {
    public Dictionary<string, byte[]> CustomUserFields;
    public Dictionary<string, byte[]> CustomApplicationFields;
    public new List<SCredentialGroupV3> Children;
    public new List<SCredentialV3> Credentials;
    public String UsageComment;

    /// <summary>
    /// Only the two field dictionaries are created; Children, Credentials and UsageComment stay
    /// null.
    /// </summary>
    public SCredentialGroupV3() {
      this.CustomUserFields = new Dictionary<string, byte[]>();
      this.CustomApplicationFields = new Dictionary<string, byte[]>();
    }
  }
}
