/*
 * Keyboard message whose fields use Pack 2, so none sits on a boundary wider than two bytes.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct KeyboardMessage
{
    public KeyFlags Flags;
    public char Character;
    public KeyMessageType MessageKind;
    public DeviceHandle Handle;
    public byte ScanCode;
}
