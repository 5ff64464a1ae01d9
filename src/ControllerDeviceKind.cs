/// <summary>
/// Two device kinds; Gamepad is zero, so a default value means Gamepad.
/// </summary>
internal enum ControllerDeviceKind
{
    Gamepad = 0,
    Headset = 1,
}
