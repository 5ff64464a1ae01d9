/*
 * Pack = 1 removes padding, so Low sits at offset 0 and High at offset 4.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedPair {
    public int Low;
    public int High;
}
