using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.RawInput;


/// <summary>
/// Fields add up to 16 bytes only if ScanCodeFlags and KeyState are each 2 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct RawKeyboardData
{
    public short MakeCode;
    public ScanCodeFlags Flags;
    public short Reserved;
    public short VKey;
    public KeyState KeyState;
    public int ExtraInformation;
}
