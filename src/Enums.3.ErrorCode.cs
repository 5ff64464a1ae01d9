using System;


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
