/// <summary>
/// Offsets into a 20-byte joystick record: three 4-byte axes, then eight 1-byte buttons.
/// </summary>
internal enum JoystickDataOffset : int {
    X = 0,
    Y = 4,
    Z = 8,
    Buttons0 = 12,
    Buttons1 = 13,
    Buttons2 = 14,
    Buttons3 = 15,
    Buttons4 = 16,
    Buttons5 = 17,
    Buttons6 = 18,
    Buttons7 = 19,
}
