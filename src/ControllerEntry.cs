/*
 * Sequential interop struct pairing an integer index with a HID report payload.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct ControllerEntry
{
    public int Index;
    public HidReport Payload;
}
