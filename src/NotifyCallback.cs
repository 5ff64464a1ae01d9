/// <summary>
/// Parameterless, void-returning callback type for notifications.
/// </summary>
internal delegate void NotifyCallback();
