/*
 * Small enums giving named values to polling, modifier keys, display targets, state, load levels
 * and channel direction.
 */
using System;

internal enum PollMode : int {
    None = 0,
    Fixed = 1,
    Variable = 2,
    Manual = 3,
    Deferred = 4,
    Threaded = 5,
}

/// <summary>
/// ControlAndShift is 768, the bitwise OR of Shift (256) and Control (512).
/// </summary>
[Flags]
internal enum KeyModifiers : int {
    None = 0,
    ControlAndShift = 768,
    Alt = 1024,
    Shift = 256,
    Control = 512,
}

internal enum DisplayMode : int {
    None = 0,
    Primary = 1,
    Secondary = 2,
}

/// <summary>
/// Fits in one byte. Unknown is 255, so default(StateCode) is Off, not Unknown.
/// </summary>
internal enum StateCode : byte {
    Unknown = 255,
    Off = 0,
    On = 1,
    Pending = 2,
    Faulted = 3,
}

internal enum LoadLevel : int {
    Low = 0,
    Medium = 1,
    High = 2,
}

internal enum ChannelKind : int {
    Input = 1,
    Output = 2,
}
