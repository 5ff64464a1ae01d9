/// <summary>
/// Parameterless void delegate, the same shape as SimpleCallback and CompletionCallback.
/// </summary>
internal delegate void ErrorCallback();
