/// <summary>
/// Parameterless void callback, where handlers get no arguments and return nothing.
/// </summary>
internal delegate void NotifyCallback();
