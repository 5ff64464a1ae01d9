/// <summary>
/// Parameterless, void-returning callback type, used as the type of the IControllerDevice
/// ConnectionChanged event.
/// </summary>
internal delegate void ConnectionChangedHandler();
