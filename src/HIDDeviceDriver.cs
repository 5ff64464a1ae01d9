/// <summary>
/// Joystick button numbers with gaps, such as Menu 8 to Start 11, plus a parameterless value-getter
/// delegate.
/// </summary>
internal enum JoystickButton : byte
{
    Trigger = 1,
    Thumb = 2,
    Index = 3,
    Middle = 4,
    Ring = 5,
    Pinky = 6,
    Grip = 7,
    Menu = 8,
    Start = 11,
    Back = 19,
}

internal delegate TResult ValueGetter<out TResult>();
