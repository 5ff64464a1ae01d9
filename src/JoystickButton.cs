/// <summary>
/// Nine joystick button identifiers, numbered zero through eight to match their values.
/// </summary>
internal enum JoystickButton
{
    Button0 = 0x00,
    Button1 = 0x01,
    Button2 = 0x02,
    Button3 = 0x03,
    Button4 = 0x04,
    Button5 = 0x05,
    Button6 = 0x06,
    Button7 = 0x07,
    Button8 = 0x08
}
