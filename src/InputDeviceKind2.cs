/// <summary>
/// Classifies an input device as a joystick, gamepad, mouse or keyboard.
/// </summary>
internal enum InputDeviceKind2
{
    Joystick = 0,
    Gamepad = 1,
    Mouse = 2,
    Keyboard = 3,
}
