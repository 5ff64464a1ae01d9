/*
 * Places three view structs at offset zero, so writing one view changes what the others read.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
internal struct ExplicitOverlay
{
    [FieldOffset(0)]
    public FirstViewData FirstView;

    [FieldOffset(0)]
    public SecondViewData SecondView;

    [FieldOffset(0)]
    public ThirdViewData ThirdView;
}
