/*
 * Effect commands as bit flags, each one a distinct power of two.
 */
using System;

[Flags]
internal enum EffectCommand
{
    Reset = 1,
    StopAll = 2,
    Pause = 4,
    Continue = 8,
    SetActuatorsOn = 16, // 0x00000010
    SetActuatorsOff = 32, // 0x00000020
}
