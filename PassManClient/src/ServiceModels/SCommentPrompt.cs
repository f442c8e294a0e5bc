namespace PassMan.Client.ServiceModels {
  /// <summary>
  /// The comment prompts of an item; its callers only construct it.
  /// </summary>
  public class SCommentPrompt {
  }
}
