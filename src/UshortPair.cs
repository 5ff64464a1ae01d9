/*
 * Two 16-bit values, usage then usage page, packed on 2-byte boundaries.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct UshortPair
{
    public ushort Usage;

    public ushort UsagePage;
}
