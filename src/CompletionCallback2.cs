/// <summary>
/// Callback that takes one boolean, named success, and returns nothing.
/// </summary>
internal delegate void CompletionCallback2(bool success);
