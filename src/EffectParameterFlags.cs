/*
 * Bit flags that pick which effect parameters apply, plus separate high control bits.
 */
using System;

[Flags]
internal enum EffectParameterFlags
{
    Duration = 1,
    SamplePeriod = 2,
    Gain = 4,
    TriggerButton = 8,
    TriggerRepeatInterval = 16, // 0x00000010
    Axes = 32, // 0x00000020
    Direction = 64, // 0x00000040
    Envelope = 128, // 0x00000080
    TypeSpecificParameters = 256, // 0x00000100
    StartDelay = 512, // 0x00000200
    /// <summary>
    /// 0b111111111 is 511, which sets every bit from Duration (1) through TypeSpecificParameters
    /// (256).
    /// </summary>
    AllExceptDelay = 0b111111111,
    /// <summary>
    /// 1023 adds the StartDelay bit (512) to AllExceptDelay.
    /// </summary>
    All = 0b1111111111,
    Start = 536870912, // 0x20000000
    NoRestart = 1073741824, // 0x40000000
    /// <summary>
    /// This is the sign bit, int.MinValue.
    /// </summary>
    NoDownload = -2147483648, // -0x80000000
    None = 0
}
