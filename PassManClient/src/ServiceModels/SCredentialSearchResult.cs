/*
 * Identifies one credential found by a search, by its Id alone.
 */
using System;

namespace PassMan.Client.ServiceModels {
  public class SCredentialSearchResult {
    public Guid Id {
      get; set;
    }
  }
}
