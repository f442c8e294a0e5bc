/*
 * Holds the fields shared by every credential shape as plain settable properties that do no
 * checking. Derived API types build on this abstract base.
 */
using System;

namespace PassMan.Client.ServiceModels {
  /// <summary>
  /// Base of the credential shapes: the fields every API version shares.
  /// </summary>
  public abstract class CredentialServiceModel {
    public Guid Id {
      get; set;
    }

    public Guid GroupId {
      get; set;
    }

    public string Name {
      get; set;
    }

    public string Username {
      get; set;
    }

    public string Password {
      get; set;
    }

    public string Url {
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

    /// <summary>
    /// This is the only nullable date, so a credential can have no expiry. Created and Modified
    /// always hold a value.
    /// </summary>
    public DateTimeOffset? Expires {
      get; set;
    }

    public string TOTPIssuer {
      get; set;
    }

    public string TOTPSecret {
      get; set;
    }

    /// <summary>
    /// Both TOTP numbers are plain ints that default to zero when nothing sets them.
    /// </summary>
    public int TOTPDigits {
      get; set;
    }

    public int TOTPPeriod {
      get; set;
    }
  }
}
