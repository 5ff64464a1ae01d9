using System.Runtime.InteropServices;

/// <summary>
/// The raw bytes of a raw input record's data union.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct ByteBlock
{
    public fixed byte Bytes[24];
}
