/*
 * Declares plain data structs for native interop. Most use the default sequential layout, and two
 * set an explicit packing. The nint fields are pointer-sized, so struct sizes differ between
 * 32-bit and 64-bit processes.
 */
using System;

internal struct BoundsInfo
{
	/// <summary>
	/// Code is internal while the other fields are public.
	/// </summary>
	internal int Code;

	public int X;

	public int Y;

	public QOdfgZaZbpBEmYXoqsYNwhKeXREC Payload;
}
internal struct SizedBounds
{
	/// <summary>
	/// Pairs a bounds record with an integer count.
	/// </summary>
	public BoundsInfo Bounds;

	public int Count;
}
internal struct NativeDeviceInfo2
{
	public nint Handle;

	public int Width;

	public int Height;

	public nint Pointer;

	public Guid Id;

	public int Stride;

	public int Format;
}
internal struct FrameHeader
{
	public int Row;

	public int Column;

	public int Length;

	public nint Address;
}
internal struct NativeDisplayInfo
{
	public nint Handle;

	public uint Flags;

	public nint Reserved;

	public nint Context;

	public uint Size;

	public ugFzbeDPbnksJvmldGgrcShYERatA Kind;
}
internal struct RawDeviceListEntry
{
	public nint Handle;

	public int Index;
}
internal struct DeviceCapabilities2
{
	public int Vendor;

	public int Product;

	public int Revision;

	public EnabledState Version;
}
/// <summary>
/// Pack = 1 leaves no padding, so the struct is the header's size plus one byte for the byte-backed
/// Detail.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
internal struct TokenObject
{
	public JXZGILjUwIBXbgUNoOEBGGmHfywzA Header;

	public DetailLevel Detail;
}
/// <summary>
/// Two ushorts at Pack = 2 give exactly 4 bytes, with Low first in memory.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
internal struct ObjectId
{
	public ushort Low;

	public ushort High;
}
internal struct ConfigBlock
{
	public int Alpha;

	public int Beta;

	public int Gamma;

	public int Delta;

	public int Epsilon;

	public int Zeta;
}
internal struct DisplayModeInfo
{
	public int First;

	public int Second;

	public int Third;

	public int Fourth;

	public int Fifth;

	public int Sixth;
}
internal struct DefaultObject
{
	public int Slot;

	public XbWXJPsWjBqWlMCIJyjzHQMrJFBd Info;
}
