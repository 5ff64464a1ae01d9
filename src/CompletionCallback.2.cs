/// <summary>
/// Delegate that takes no arguments and returns nothing, used for completion.
/// </summary>
internal delegate void CompletionCallback();
