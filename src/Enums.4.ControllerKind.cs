using System;


internal enum ControllerKind
{
    Joystick = 0,
    Gamepad = 1,
    Mouse = 2,
    Keyboard = 3
}
