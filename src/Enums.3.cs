/*
 * Enumerations of phases, levels, change and hover flags, button codes, read phases, fetch modes,
 * exit reasons and repeat counts, each pinning its underlying type and values. Only ChangeFlags
 * and HoverFlags use single-bit members, so their values combine with OR.
 */
using System;

internal enum PhaseKind : int
{
    Idle = 0,
    Starting = 1,
    Running = 2,
}

internal enum LevelKind : int
{
    None = 0,
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4,
}

[Flags]
internal enum ChangeFlags : int
{
    /// <summary>
    /// Members are powers of two, so Added | Moved gives 5, and Empty means no change bit is set.
    /// </summary>
    Empty = 0,
    Added = 1,
    Removed = 2,
    Moved = 4,
    Renamed = 8,
}

[Flags]
internal enum HoverFlags : short
{
    Hover = 4,
    None = 0,
}

[Flags]
internal enum VirtualKey : short
{
    Button0 = 22528,
    Button1 = 22529,
    Button2 = 22530,
    Button3 = 22531,
    Button4 = 22532,
    Button5 = 22533,
    Button6 = 22534,
    Button7 = 22535,
    Button16 = 22544,
    Button17 = 22545,
    Button18 = 22546,
    Button19 = 22547,
    Button20 = 22548,
    Button21 = 22549,
    Button22 = 22550,
    Button23 = 22551,
    Button32 = 22560,
    Button33 = 22561,
    Button34 = 22562,
    Button35 = 22563,
    Button36 = 22564,
    Button37 = 22565,
    Button38 = 22566,
    Button39 = 22567,
    Button48 = 22576,
    Button49 = 22577,
    Button50 = 22578,
    Button51 = 22579,
    Button52 = 22580,
    Button53 = 22581,
    Button54 = 22582,
    Button55 = 22583,
    None = 0,
}

internal enum ReadPhase : int
{
    Uninitialized = 0,
    Initializing = 1,
    Ready = 2,
    Executing = 3,
    Suspended = 4,
    Terminated = 5,
}

internal enum FetchMode : int
{
    Default = 0,
    Start = 1,
    Stop = 2,
}

internal enum ExitReason : int
{
    None = 0,
    Success = 1,
    Warning = 2,
    Failure = 3,
    Timeout = 4,
    Interrupted = 5,
}

internal enum RepeatMode : byte
{
    /// <summary>
    /// 255 is the largest byte value; each counted member equals its repeat count.
    /// </summary>
    Indefinite = 255,
    Never = 0,
    Once = 1,
    Twice = 2,
    Thrice = 3,
}
