/// <summary>
/// Parameterless, void-returning callback type, distinct from NotifyCallback although both share
/// one signature.
/// </summary>
internal delegate void ResetCallback();
