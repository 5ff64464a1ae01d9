/*
 * Two ints packed at 1-byte alignment, X then Y, eight bytes in all.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedIntPair
{
    public int X;
    public int Y;
}
