/*
 * Pack = 1 places the keyboard fields back to back in declared order, with no padding between
 * them.
 */
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.RawInput;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct RawKeyboardData {
    public short MakeCode;
    public ScanCodeFlags Flags;
    public short Reserved;
    public short VKey;
    public KeyState Message;
    public int ExtraInformation;
}
