/// <summary>
/// Two panel modes, numbered from one, so zero is no named mode.
/// </summary>
internal enum ControlPanelMode
{
    Configuration = 1,
    Overlay = 2,
}
