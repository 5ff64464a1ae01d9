/*
 * Explicit layout: an int tag at 0, a mode at 4, and three alternative records sharing offset 8.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
internal struct UnionOverlay
{
    [FieldOffset(0)]
    public int Tag;
    [FieldOffset(4)]
    public AxisMode Kind;
    [FieldOffset(8)]
    public PointerView PointerView;
    [FieldOffset(8)]
    public ViewRecord ViewRecord;
    [FieldOffset(8)]
    public MappedRecord Record;
}
