using System;

/// <summary>
/// Bit values must stay powers of two so flags can be combined and tested with masks.
/// </summary>
[Flags]
internal enum DeviceFlags
{
    Attached = 1,
    PolledDevice = 2,
    Emulated = 4,
    PolledDataFormat = 8,
    ForceFeedback = 256,
    ForwardFeedbackAttack = 512,
    ForceFeedbackDate = 1024,
    Saturation = 2048,
    PositiveNegativeCoeeficients = 4096,
    PositiveNegativeSaturation = 8192,
    DeadBand = 16384,
    StartDelay = 32768,
    Alias = 65536,
    Phantom = 131072,
    Hidden = 262144
}

/// <summary>
/// Plain values, not flags; All is zero and matches every class.
/// </summary>
internal enum DeviceFilter
{
    All = 0,
    Device = 1,
    Pointer = 2,
    Keyboard = 3,
    GameControl = 4
}

internal enum ControllerKind
{
    Joystick = 0,
    Gamepad = 1,
    Mouse = 2,
    Keyboard = 3
}

internal enum FocusChangeKind
{
    None = 0,
    LostFocus = 1,
    GainedFocus = 2
}

/// <summary>
/// Stored as a byte so it fits compact element records.
/// </summary>
internal enum ElementType : byte
{
    Button = 0,
    Axis = 1,
    Hat = 2,
    Ball = 3
}

[Flags]
internal enum FileShareMode
{
    Exclusive = 0,
    ShareRead = 1,
    ShareWrite = 2
}

/// <summary>
/// Backed by short, so Y takes the sign bit 0x8000 and reads as -32768; the 2048 bit is unused.
/// </summary>
[Flags]
internal enum GamepadButtons : short
{
    DPadUp = 1,
    DPadDown = 2,
    DPadLeft = 4,
    DPadRight = 8,
    Start = 16,
    Back = 32,
    LeftThumb = 64,
    RightThumb = 128,
    LeftShoulder = 256,
    RightShoulder = 512,
    Guide = 1024,
    A = 4096,
    B = 8192,
    X = 16384,
    Y = -32768,
    None = 0
}

[Flags]
internal enum SpeechCapabilities : short
{
    VoiceSupported = 4,
    None = 0
}
