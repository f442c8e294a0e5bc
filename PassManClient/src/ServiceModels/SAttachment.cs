using System;

namespace PassMan.Client.ServiceModels {
  /// <summary>
  /// An attachment with its contents, as sent and received by the attachment calls.
  /// </summary>
  public class SAttachment {
    public Guid CredentialObjectId {
      get; set;
    }

    public Guid AttachmentId {
      get; set;
    }

    public string FileName {
      get; set;
    }

    public byte[] FileData {
      get; set;
    }
  }
}
