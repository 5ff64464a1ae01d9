using System;

#pragma warning disable 1591

internal enum ConnectionMode : int
{
    Primary = 1,
    Secondary = 2,
}

internal enum RunState : int
{
    Unset = 0,
    Started = 1,
    Running = 2,
    Paused = 3,
    Stopped = 4,
}

/// <summary>
/// Values are single bits, except ComboFlagA (256|512) and MaskAll (256|512|1024|2048).
/// </summary>
internal enum ExtendedFlags : int
{
    LowestFlag = 1,
    SecondFlag = 2,
    HighFlag = 32768,
    ByteFlagA = 256,
    ByteFlagB = 512,
    ComboFlagA = 768,
    WideFlagA = 1024,
    MaskAll = 3840,
    TopFlag = 65536,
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

/// <summary>
/// Combined is Plain | Shifted, so testing for it needs both bits set.
/// </summary>
[Flags]
internal enum ModifierFlags : int
{
    None = 0,
    Combined = 768,
    Wide = 1024,
    Plain = 256,
    Shifted = 512,
}

/// <summary>
/// Stored as a byte, so Invalid uses 255, the largest byte value, apart from the 0 to 3 states.
/// </summary>
internal enum PressState : byte
{
    Invalid = 255,
    Released = 0,
    Pressed = 1,
    Held = 2,
    Repeated = 3,
}

#pragma warning restore 1591
