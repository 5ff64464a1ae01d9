/*
 * 16-bit message codes starting at 0x5800, in four runs of eight consecutive values; each run
 * starts 0x10 after the one before, so 0x5808–0x580F and similar gaps are unused.
 */
using System;

[Flags]
internal enum MessageKind : short
{
    Command1 = 22528,
    Command2 = 22529,
    Command3 = 22530,
    Command4 = 22531,
    Command5 = 22532,
    Command6 = 22533,
    Command7 = 22534,
    Command8 = 22535,
    /// <summary>
    /// 22544 is 0x5810, so the low digit restarts at 0 for this run.
    /// </summary>
    Command9 = 22544,
    Command10 = 22545,
    Command11 = 22546,
    Command12 = 22547,
    Command13 = 22548,
    Command14 = 22549,
    Command15 = 22550,
    Command16 = 22551,
    Command17 = 22560,
    Command18 = 22561,
    Command19 = 22562,
    Command20 = 22563,
    Command21 = 22564,
    Command22 = 22565,
    Command23 = 22566,
    Command24 = 22567,
    Command25 = 22576,
    Command26 = 22577,
    Command27 = 22578,
    Command28 = 22579,
    Command29 = 22580,
    Command30 = 22581,
    Command31 = 22582,
    Command32 = 22583,
    NoCommand = 0
}
