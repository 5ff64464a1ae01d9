/// <summary>
/// Two controller kinds, where the zero value Any is the enum's default.
/// </summary>
internal enum ControllerKind : int {
    Gamepad = 1,
    Any = 0,
}
