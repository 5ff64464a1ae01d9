/*
 * Named 16-bit command codes in four groups of eight consecutive values, plus a zero CommandNone.
 */
using System;
[Flags]
enum CommandCode : short
{
    /// <summary>
    /// Group bases start at 22528 (0x5800) and step by 16, so CommandSecondBase is 22528 + 16 =
    /// 22544, and the eight values between each group are unnamed.
    /// </summary>
    CommandBase = 22528,
    CommandBasePlus1 = 22529,
    CommandBasePlus2 = 22530,
    CommandBasePlus3 = 22531,
    CommandBasePlus4 = 22532,
    CommandBasePlus5 = 22533,
    CommandBasePlus6 = 22534,
    CommandBasePlus7 = 22535,
    CommandSecondBase = 22544,
    CommandSecondBasePlus1 = 22545,
    CommandSecondBasePlus2 = 22546,
    CommandSecondBasePlus3 = 22547,
    CommandSecondBasePlus4 = 22548,
    CommandSecondBasePlus5 = 22549,
    CommandSecondBasePlus6 = 22550,
    CommandSecondBasePlus7 = 22551,
    /// <summary>
    /// Each PlusN member is its base plus N, for example CommandThirdBasePlus5 = 22560 + 5 = 22565.
    /// </summary>
    CommandThirdBase = 22560,
    CommandThirdBasePlus1 = 22561,
    CommandThirdBasePlus2 = 22562,
    CommandThirdBasePlus3 = 22563,
    CommandThirdBasePlus4 = 22564,
    CommandThirdBasePlus5 = 22565,
    CommandThirdBasePlus6 = 22566,
    CommandThirdBasePlus7 = 22567,
    CommandFourthBase = 22576,
    CommandFourthBasePlus1 = 22577,
    CommandFourthBasePlus2 = 22578,
    CommandFourthBasePlus3 = 22579,
    CommandFourthBasePlus4 = 22580,
    CommandFourthBasePlus5 = 22581,
    CommandFourthBasePlus6 = 22582,
    CommandFourthBasePlus7 = 22583,
    CommandNone = 0
}
