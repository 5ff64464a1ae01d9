using System;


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
