/// <summary>
/// Identifies a controller backend, with zero meaning that none is selected.
/// </summary>
internal enum ControllerApi
{
    None = 0,
    XInput = 1,
    WindowsGamingInput = 2,
}
