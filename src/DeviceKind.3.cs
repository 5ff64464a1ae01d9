/// <summary>
/// Names two device kinds; Gamepad is 0, so default(DeviceKind) is Gamepad.
/// </summary>
internal enum DeviceKind : int {
    Gamepad = 0,
    Headset = 1,
}
