/// <summary>
/// Identifies an input origin: keyboard, mouse, joystick, custom, or Unknown as zero.
/// </summary>
internal enum ControllerSource
{
    Unknown = 0x00,
    Keyboard = 0x01,
    Mouse = 0x02,
    Joystick = 0x03,
    Custom = 0x04
}
