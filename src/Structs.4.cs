using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.RawInput;

internal struct RawInputData
{
    public ObjectHandle Header;
    public int Size;
    public int Data;
}

/// <summary>
/// Pack 1 with Size 16 fixes the layout at four ints for native interop.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct IntVector4
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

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

/// <summary>
/// Count and Offset describe a slice of a raw HID buffer starting at Index.
/// </summary>
internal struct RawHidInfo
{
    public int Count;
    public int Index;
    public int Offset;
}
