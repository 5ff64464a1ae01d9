/*
 * All three report views start at offset zero, so they overlap and only one interpretation holds
 * at a time.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
internal struct RawInputUnion
{
    [FieldOffset(0)]
    public RawMouse MouseReport;
    [FieldOffset(0)]
    public RawHid HidReport;
    [FieldOffset(0)]
    public TripleComponent TripleReport;
}
