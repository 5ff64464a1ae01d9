/// <summary>
/// HID usages of the generic desktop and consumer pages that the Raw Input source registers for.
/// </summary>
internal enum DeviceUsage : ushort
{
    Undefined = 0,
    ConsumerControl = 1,
    Mouse = 2,
    Joystick = 4,
    Gamepad = 5,
    Keyboard = 6,
    MultiAxisController = 8
}
