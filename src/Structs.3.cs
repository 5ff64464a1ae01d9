/*
 * Value structs laid out for binary interop, so field order, and Pack where it is set, decide each
 * field's byte offset. Several end with pointer-sized fields whose offsets and total size differ
 * between 32-bit and 64-bit processes.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct InputEventData
{
    public VirtualKey Key;
    public char Character;
    public KeyModifiers Modifiers;
    public RepeatMode Repeat;
    public byte Count;
}

[StructLayout(LayoutKind.Sequential)]
internal struct DimensionPair
{
    public int Width;
    public int Height;
}

internal struct ScaledPlacement
{
    public Placement Placement;
    public float Scale;
    public float Offset;
    public bool Enabled;
}

/// <summary>
/// Pack = 1 puts Secondary directly after the last byte of Primary, with no padding between them.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct DevicePair
{
    public PrimaryDescriptor Primary;
    public SecondaryDescriptor Secondary;
}

[StructLayout(LayoutKind.Sequential)]
internal struct BlockInfo
{
    public int Version;
    public int Size;
    public int Kind;
    /// <summary>
    /// The three ints end at byte 12, so Address sits at 16 in a 24-byte struct on 64-bit, and at
    /// 12 in a 16-byte struct on 32-bit.
    /// </summary>
    public IntPtr Address;
}

[StructLayout(LayoutKind.Sequential)]
internal struct MappingHeader
{
    public int Index;
    public int Offset;
    public int Stride;
    public FormatDescriptor Format;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct UShortPair
{
    public ushort Low;
    public ushort High;
}

[StructLayout(LayoutKind.Sequential)]
internal struct VersionBlock
{
    public int Major;
    public int Minor;
    public int Build;
    public int Revision;
    public int Patch;
    public int Extra;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RawBlock
{
    public int Key;
    public int Value;
    public int Flags;
    public int Timestamp;
    public int Sequence;
    public int Checksum;
}

[StructLayout(LayoutKind.Sequential)]
internal struct ReportHeader
{
    public HeaderInfo Header;
    public int Length;
    public int Reserved;
    public int Sequence;
}

/// <summary>
/// Same as ReportHeader minus Reserved, so Sequence sits one int earlier.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ReportSummary
{
    public HeaderInfo Header;
    public int Length;
    public int Sequence;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ViewportRect
{
    public int X;
    public int Y;
    public int Width;
    public int Height;
}

[StructLayout(LayoutKind.Sequential)]
internal struct PacketHeader
{
    public short Major;
    public short Minor;
    public int Size;
    /// <summary>
    /// Two shorts and an int fill 8 bytes, so Handle starts at 8; the struct is 16 bytes on 64-bit
    /// and 12 on 32-bit.
    /// </summary>
    public IntPtr Handle;
}

[StructLayout(LayoutKind.Sequential)]
internal struct HandleRecord
{
    /// <summary>
    /// On 64-bit, Id at offset 8 is followed by 4 padding bytes, for 16 in total; on 32-bit the
    /// struct is 8 bytes.
    /// </summary>
    public IntPtr Address;
    public int Id;
}

[StructLayout(LayoutKind.Sequential)]
internal struct TaggedValue
{
    public int Index;
    public ModeKind Mode;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeCounters
{
    /// <summary>
    /// On 64-bit, Capacity and Generation fill 12 bytes, so Offset is padded to 16 and the struct
    /// is 24 bytes; on 32-bit it is 12.
    /// </summary>
    public UIntPtr Capacity;
    public uint Generation;
    public IntPtr Offset;
}
