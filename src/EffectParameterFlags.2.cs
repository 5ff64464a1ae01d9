/*
 * Bit flags that pick which effect parameters apply, plus high-bit control options kept outside
 * the parameter masks.
 */
using System;

[Flags]
internal enum EffectParameterFlags {
    Duration               = 0x0000001,
    SamplePeriod           = 0x0000002,
    Gain                   = 0x0000004,
    TriggerButton          = 0x0000008,
    TriggerRepeatInterval  = 0x0000010,
    Axes                   = 0x0000020,
    Direction              = 0x0000040,
    Envelope               = 0x0000080,
    TypeSpecificParameters = 0x0000100,
    StartDelay             = 0x0000200,
    /// <summary>
    /// 0x1FF sets bits 0 to 8, Duration through TypeSpecificParameters; All adds StartDelay's
    /// 0x200.
    /// </summary>
    AllExceptDelay         = 0x00001FF,
    All                    = 0x00003FF,
    Start                  = 0x20000000,
    NoRestart              = 0x40000000,
    /// <summary>
    /// 0x80000000 exceeds Int32.MaxValue, so unchecked turns it into the sign bit.
    /// </summary>
    NoDownload             = unchecked((Int32)0x80000000),
    None                   = 0x00000000
}
