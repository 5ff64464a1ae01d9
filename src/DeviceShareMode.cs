using System;

/// <summary>
/// Exclusive is zero and holds no bit, so only equality with zero detects it, never HasFlag.
/// </summary>
[Flags]
internal enum DeviceShareMode : int {
    Exclusive = 0,
    ShareRead = 1,
    ShareWrite = 2,
    ReadWrite = 3,
}
