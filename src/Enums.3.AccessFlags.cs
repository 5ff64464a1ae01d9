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
