/*
 * Declares value types laid out for marshalling raw input and device data. The sequential structs
 * with Pack set keep their fields back to back with at most that alignment. The explicit unions
 * overlay several views on the same bytes, so one native buffer can be read through whichever view
 * fits.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.RawInput;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct RawKeyboardInput
{
    public short MakeCode;
    public ScanCodeFlags Flags;
    public short Reserved;
    public short VirtualKey;
    public KeyState State;
    public int ExtraInfo;
}

internal struct TypeAndIndex
{
    public DeviceHandle Handle;
    public int Index;
}

internal struct EventRecord
{
    public ulong StartTime;
    public ulong EndTime;
    public EventKind Kind;
    public uint Flags;
}

[StructLayout(LayoutKind.Explicit)]
internal struct RawInputUnion
{
    [FieldOffset(0)]
    public RawInputHeader Header;
    [FieldOffset(0)]
    public RawKeyboardInput Keyboard;
    [FieldOffset(0)]
    public RawMouseInput Mouse;
}

internal struct IntPair
{
    public int Width;
    public int Height;
}

internal struct NativeMessage
{
    public RawInputType Type;
    public int Size;
    public IntPtr WParam;
    public IntPtr LParam;
}

internal struct StickState
{
    public StickButtons Buttons;
    public float X;
    public float Y;
    public bool IsPressed;
}

[StructLayout(LayoutKind.Explicit)]
internal struct RawEventUnion
{
    [FieldOffset(0)]
    public int Kind;
    [FieldOffset(4)]
    public RawInputType Header;
    [FieldOffset(8)]
    public RawEventMouse Mouse;
    [FieldOffset(8)]
    public RawEventKeyboard Keyboard;
    [FieldOffset(8)]
    public GridDescriptor Hid;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct KeyMapEntry
{
    public KeyScanCode ScanCode;
    public char Character;
    public KeyMapFlags Flags;
    public VirtualKeyCode Key;
    public byte Modifier;
}

internal struct DeviceHandle
{
    internal int Value;
    public int Left;
    public int Top;
    public HandleExtent Extent;
}
