/*
 * A rectangle given as four int edges, packed to byte alignment for native interop.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct DeviceBounds
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
