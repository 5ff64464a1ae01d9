/*
 * Enumerations for run state, device kind, hook state and press state, each with an explicit
 * underlying type that fixes its storage size.
 */
using System;

internal enum RunState : int
{
    Unset = 0,
    Started = 1,
    Running = 2,
    Paused = 3,
    Stopped = 4,
}

internal enum InputDeviceKind : byte
{
    KindOne = 1,
    KindTwo = 2,
    KindThree = 3,
    KindFour = 4,
    KindFive = 5,
    KindSix = 6,
    KindSeven = 7,
    KindEight = 8,
    KindEleven = 11,
    KindNineteen = 19,
}

internal enum HookState : int
{
    Disabled = 0,
    Enabled = 1,
}

internal enum PressState : byte
{
    /// <summary>
    /// Byte's top value, kept outside the 0 to 3 range of real states.
    /// </summary>
    Invalid = 255,
    Released = 0,
    Pressed = 1,
    Held = 2,
    Repeated = 3,
}

#pragma warning restore 1591
