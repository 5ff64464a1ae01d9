/// <summary>
/// Parameterless, void-returning delegate for callbacks that pass no data.
/// </summary>
internal delegate void NotifyCallback();
