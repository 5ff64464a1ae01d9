using System;

/// <summary>
/// Bit flags; capability values begin at bit 8 (0x100), separate from the low state bits.
/// </summary>
[Flags]
internal enum DeviceCapabilityFlags
{
    Attached = 1,
    PolledDevice = 2,
    Emulated = 4,
    PolledDataFormat = 8,
    ForceFeedback = 256, // 0x00000100
    ForwardFeedbackAttack = 512, // 0x00000200
    ForceFeedbackDate = 1024, // 0x00000400
    Saturation = 2048, // 0x00000800
    PositiveNegativeCoeeficients = 4096, // 0x00001000
    PositiveNegativeSaturation = 8192, // 0x00002000
    DeadBand = 16384, // 0x00004000
    StartDelay = 32768, // 0x00008000
    Alias = 65536, // 0x00010000
    Phantom = 131072, // 0x00020000
    Hidden = 262144, // 0x00040000
}
