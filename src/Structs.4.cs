/*
 * Two small value types used as plain data records.
 */
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.RawInput;

/// <summary>
/// Pack 1 and Size 16 fix the four ints in 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct IntVector4
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

internal struct RawHidInfo
{
    public int Count;
    public int Index;
    public int Offset;
}
