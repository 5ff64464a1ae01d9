/*
 * Two ints packed with byte alignment, giving an 8-byte layout with no padding.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedPair
{
    public int First;
    public int Second;
}
