/*
 * Pairs an axis value with a button value, packed without padding for interop.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ControlPair
{
    public AxisValue FirstEntry;
    public ButtonValue SecondEntry;
}
