using System;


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
