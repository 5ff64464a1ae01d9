/*
 * Declares structs with sequential layout, so field order sets their memory layout when they are
 * passed to or read from native code. Some nest types declared elsewhere.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

[StructLayout(LayoutKind.Sequential)]
internal struct InputRecord
{
    public RecordKind Kind;
    public int Width;
    public int Height;
}

[StructLayout(LayoutKind.Sequential)]
internal struct ModeInfo
{
    public int ModeWidth;
    public int ModeHeight;
    public int ModeDepth;
    public ModeExtraData ModeExtra;
}

[StructLayout(LayoutKind.Sequential)]
internal struct HeaderInfo
{
    public short Major;
    public short Minor;
    public int Length;
    public IntPtr Handle;
}

[StructLayout(LayoutKind.Sequential)]
internal struct ItemList
{
    public int Count;
    public BufferHeader Data;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RectangleInfo
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
    public int Weight;
    public int Style;
}

/// <summary>
/// Pack 2 caps field alignment at two bytes; this pair occupies four bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WordPair
{
    public ushort Low;
    public ushort High;
}

/// <summary>
/// Packing to two bytes means the field after the one-byte Kind gets at most one padding byte.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct ControllerState
{
    public Rewired.Libraries.SharpDX.XInput.DeviceType DeviceType;
    public InputDeviceKind Kind;
    public ControllerFlags Flags;
    public BufferHeader Data;
    public WordPair Extra;
}

#pragma warning restore 1591
