using System;

/// <summary>
/// Compressed and Archived share the value 512, so a mask test for one also matches the other.
/// WriteExecute is Write | Execute (16 + 32 = 48).
/// </summary>
[Flags]
internal enum AccessFlags : int
{
    Read = 1,
    Write = 16,
    Execute = 32,
    WriteExecute = 48,
    Hidden = 256,
    Archived = 512,
    Compressed = 512,
    Temporary = 1024,
    Encrypted = 4096,
    Offline = 8192,
    None = 0,
}

internal enum PhaseKind : int
{
    Idle = 0,
    Starting = 1,
    Running = 2,
}

[Flags]
internal enum ModifierFlags : int
{
    Shift = 1,
    Control = 2,
    Alt = 4,
    Super = 8,
    Menu = 16,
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
    Empty = 0,
    Added = 1,
    Removed = 2,
    Moved = 4,
    Renamed = 8,
}

/// <summary>
/// Short-backed, so members must stay within 16 bits.
/// </summary>
[Flags]
internal enum HoverFlags : short
{
    Hover = 4,
    None = 0,
}

/// <summary>
/// Each Button value is 22528 plus the button number, e.g. Button17 = 22528 + 17 = 22545. Only the
/// numbers 0-7, 16-23, 32-39 and 48-55 are defined.
/// </summary>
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

/// <summary>
/// Bits 16 through 128 are unused; new members must take a power of two that no other member uses.
/// </summary>
[Flags]
internal enum DeviceCapabilities : int
{
    Readable = 1,
    Writable = 2,
    Executable = 4,
    Shared = 8,
    Locked = 256,
    Pending = 512,
    Closing = 1024,
    Aborted = 2048,
    Reserved = 4096,
    Signed = 8192,
    Compressed = 16384,
    Encrypted = 32768,
    Virtual = 65536,
    Sparse = 131072,
    Mapped = 262144,
}

internal enum ConnectionState : int
{
    Idle = 0,
    Connecting = 1,
    Connected = 2,
    Authenticating = 3,
    Ready = 4,
    Busy = 5,
    Paused = 6,
    Closed = 7,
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

internal enum ToggleState : int
{
    Disabled = 0,
    Enabled = 1,
}

/// <summary>
/// The codes have gaps (6 to 9 and 14 to 32 are unused), so a stored number may not match any
/// member.
/// </summary>
internal enum ErrorCode : int
{
    NoError = 0,
    InvalidArgument = 1,
    InvalidState = 2,
    NotFound = 3,
    AccessDenied = 4,
    Timeout = 5,
    Overflow = 10,
    Underflow = 11,
    Corrupted = 12,
    Unsupported = 13,
    Cancelled = 33,
    Blocked = 34,
    Expired = 35,
    Duplicate = 36,
    Locked = 37,
    Unlocked = 38,
    Disconnected = 39,
    Reconnecting = 40,
    Incomplete = 41,
    Incompatible = 42,
    Truncated = 43,
    Malformed = 44,
    Oversized = 45,
    Undersized = 46,
    Unavailable = 47,
    Exhausted = 48,
    Saturated = 49,
    Stalled = 50,
    Aborted = 51,
    Rollback = 52,
    Conflict = 53,
    Mismatch = 54,
    Missing = 55,
    Invalid = 56,
    Forbidden = 57,
    Gone = 58,
    Throttled = 59,
    Retry = 60,
    Deferred = 61,
    Pending = 62,
    Queued = 63,
    Abandoned = 64,
}

internal enum FetchMode : int
{
    Default = 0,
    Start = 1,
    Stop = 2,
}

internal enum DeviceStatus : int
{
    Unspecified = 0,
    Created = 1,
    Opened = 2,
    Configured = 3,
    Active = 4,
    Suspended = 5,
    Resumed = 6,
    Stopped = 7,
    Closed = 8,
}

internal enum ScanMode : int
{
    Off = 0,
    On = 1,
    Auto = 2,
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

/// <summary>
/// Indefinite uses 255, the largest byte value, so it can never clash with a real repeat count.
/// </summary>
internal enum RepeatMode : byte
{
    Indefinite = 255,
    Never = 0,
    Once = 1,
    Twice = 2,
    Thrice = 3,
}

[Flags]
internal enum OptionFlags : int
{
    Verbose = 1,
    Quiet = 2,
    Strict = 4,
}
