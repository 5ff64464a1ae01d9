/*
 * Bit flags describing device traits. Each member is a distinct power of two, so values combine
 * with bitwise OR and are tested with AND.
 */
using System;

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
    Hidden = 262144,
}
