/// <summary>
/// Integer device kinds, plus access flags that combine bitwise as 1, 2 and 4.
/// </summary>
internal enum DeviceKind : int {
    Gamepad = 0,
    Headset = 1,
}

[System.Flags]
internal enum AccessFlags : int {
    Write = 1,
    Exclusive = 2,
    OnlyOnce = 4,
}
