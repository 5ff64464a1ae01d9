/*
 * Declares data-only types for a DirectInput device layer: a sequentially laid out state struct,
 * integer-backed flag and state enums, callback delegates, small structs and a device enumeration
 * interface. None of these types contains logic; the structs fix field order and the enums give
 * names to raw integer values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.DirectInput;

/// <summary>
/// Sequential layout keeps declaration order, so the three ints sit at offsets 0, 4 and 8 and the
/// eight button bytes follow at 12 through 19; reordering fields changes the layout the attributes
/// describe.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[DataFormat(DataFormatProvider.Border)]
internal struct DeviceStateLayout {
	[DataObjectFormat(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", TypeFlags = WindowStyle.Frame | WindowStyle.ColorMask)]
	internal int AxisOneValue;
	[DataObjectFormat(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", TypeFlags = WindowStyle.Frame | WindowStyle.ColorMask)]
	internal int AxisTwoValue;
	[DataObjectFormat(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", TypeFlags = WindowStyle.Frame | WindowStyle.ColorMask | WindowStyle.Overlapped)]
	internal int AxisThreeValue;
	[DataObjectFormat(WindowStyle.Maximize | WindowStyle.ColorMask)]
	internal byte Button1;
	[DataObjectFormat(WindowStyle.Maximize | WindowStyle.ColorMask)]
	internal byte Button2;
	[DataObjectFormat(WindowStyle.Maximize | WindowStyle.ColorMask | WindowStyle.Overlapped)]
	internal byte Button3;
	[DataObjectFormat(WindowStyle.Maximize | WindowStyle.ColorMask | WindowStyle.Overlapped)]
	internal byte Button4;
	[DataObjectFormat(WindowStyle.Maximize | WindowStyle.ColorMask | WindowStyle.Overlapped)]
	internal byte Button5;
	[DataObjectFormat(WindowStyle.Maximize | WindowStyle.ColorMask | WindowStyle.Overlapped)]
	internal byte Button6;
	[DataObjectFormat(WindowStyle.Maximize | WindowStyle.ColorMask | WindowStyle.Overlapped)]
	internal byte Button7;
	[DataObjectFormat(WindowStyle.Maximize | WindowStyle.ColorMask | WindowStyle.Overlapped)]
	internal byte Button8;
}

/// <summary>
/// Both members are compile-time constants, so they can appear as attribute arguments such as those
/// of DllImport.
/// </summary>
internal static class DirectInputNative {
	public const string LibraryName = "Rewired_DirectInput";
	public const CallingConvention NativeCallingConvention = CallingConvention.StdCall;
}

[Flags]
internal enum DeviceFlags : int {
	Idle = 0,
	Ready = 1,
	Active = 2,
	Paused = 3,
	Stopped = 4,
	Faulted = 5,
	/// <summary>
	/// AllBits covers 0 through 255, so Idle through Faulted fall inside it while Bit512 and above
	/// fall outside.
	/// </summary>
	AllBits = 255,
	Bit512 = 512,
	Bit1024 = 1024,
	Bit2048 = 2048,
	Bit4096 = 4096,
	Bit8192 = 8192,
	Bit16384 = 16384,
	Bit32768 = 32768,
	/// <summary>
	/// Default shares 0 with Idle, and Enum.HasFlag with a zero argument returns true, so testing
	/// for either always succeeds.
	/// </summary>
	Default = 0,
}

[Flags]
internal enum DeviceFeatures : int {
	Bit1 = 1,
	Bit2 = 2,
	Bit4 = 4,
	Bit8 = 8,
	Bit256 = 256,
	Bit512 = 512,
	Bit1024 = 1024,
	Bit2048 = 2048,
	Bit4096 = 4096,
	Bit8192 = 8192,
	Bit16384 = 16384,
	Bit32768 = 32768,
	Bit65536 = 65536,
	Bit131072 = 131072,
	Bit262144 = 262144,
}

[Flags]
internal enum InputFlags : short {
	Button = 1,
	Axis = 2,
	Pov = 4,
	Unset = 0,
}

internal interface IDeviceEnumerator {
	bool IsConnected(string guidPath);
	DeviceHandle GetDevice(string guidPath);
	IEnumerable<DeviceHandle> Enumerate();
	IEnumerable<DeviceHandle> Enumerate(string guidPath);
	/// <summary>
	/// A call passing only a vendor id binds to the single-argument overload below, because C#
	/// prefers a normal-form match over the expanded params form.
	/// </summary>
	IEnumerable<DeviceHandle> Enumerate(int vendorId, params int[] typeIDs);
	IEnumerable<DeviceHandle> Enumerate(int vendorId);
}

[Flags]
internal enum EffectFlags : int {
	Exclusive = 1,
	Foreground = 2,
	Background = 4,
	Bit16 = 16,
	Bit32 = 32,
	Bit64 = 64,
	Bit128 = 128,
	Bit256 = 256,
	Bit512 = 512,
	Bit1024 = 1024,
	Bit2048 = 2048,
	/// <summary>
	/// This is the sign bit, so any combination that includes it reads as a negative int.
	/// </summary>
	Bit31 = -2147483648,
}

/// <summary>
/// The callee must assign value before returning, as the out parameter requires.
/// </summary>
internal delegate void ValueCallback<T>(object obj, out T value);

[Flags]
internal enum AccessFlags : int {
	Read = 1,
	Write = 2,
	Execute = 4,
	Admin = 8,
	Reset = 0,
}

internal delegate void CompletionCallback(bool success);

[StructLayout(LayoutKind.Sequential)]
internal struct DeviceDescriptor {
	public int FirstValue;
	public int SecondValue;
	public int ThirdValue;
	public DeviceRangeInfo Descriptor;
}

[Flags]
internal enum AcquireFlags : int {
	Exclusive = 1,
	Cleared = 0,
}

internal delegate void DataCallback(DeviceEventData data);

internal enum ToggleState : int {
	Off = 0,
	On = 1,
}

/// <summary>
/// The zero default of this byte-backed enum is North, not Centered, so a zeroed field reads as
/// North unless it is set to 255.
/// </summary>
internal enum HatPosition : byte {
	Centered = 255,
	North = 0,
	East = 1,
	South = 2,
	West = 3,
}

internal struct BoolPair {
	public bool IsPrimary;
	public bool IsSecondary;
}

internal delegate void VoidCallback();

[Flags]
internal enum DeviceOptionFlags : int {
	Bit1 = 1,
	Bit2 = 2,
	Bit4 = 4,
	Bit8 = 8,
	Bit16 = 16,
	Bit32 = 32,
	Bit64 = 64,
	Bit128 = 128,
	Bit256 = 256,
	Bit512 = 512,
	Bit1024 = 1024,
	Bit2048 = 2048,
	Bit4096 = 4096,
	Bit8192 = 8192,
	Bit16384 = 16384,
	Bit32768 = 32768,
	Bit65536 = 65536,
	Bit131072 = 131072,
	/// <summary>
	/// Equals 0x7FFC0000, bits 18 through 30: the range above Bit131072 and below the sign bit.
	/// </summary>
	Bit2147221504 = 2147221504,
	Bit31Set = -2147483648,
	Bit4Value = 4,
	/// <summary>
	/// Masks are unions of the single bits above: Mask3 is 1 + 2, Mask263 is 256 + 7, and Mask1599
	/// is 1024 + 512 + 63.
	/// </summary>
	Mask3 = 3,
	Mask11 = 11,
	Mask263 = 263,
	Mask51 = 51,
	Mask59 = 59,
	Mask63 = 63,
	Mask255 = 255,
	Mask1551 = 1551,
	Mask1599 = 1599,
	Disabled = 0,
}

[Flags]
internal enum ObjectTypeFlags : short {
	/// <summary>
	/// Each TypeN equals 22528 plus N, so the members differ only in their low three bits and the
	/// 16 and 32 bits, and all fit within a short.
	/// </summary>
	Type00 = 22528,
	Type01 = 22529,
	Type02 = 22530,
	Type03 = 22531,
	Type04 = 22532,
	Type05 = 22533,
	Type06 = 22534,
	Type07 = 22535,
	Type16 = 22544,
	Type17 = 22545,
	Type18 = 22546,
	Type19 = 22547,
	Type20 = 22548,
	Type21 = 22549,
	Type22 = 22550,
	Type23 = 22551,
	Type32 = 22560,
	Type33 = 22561,
	Type34 = 22562,
	Type35 = 22563,
	Type36 = 22564,
	Type37 = 22565,
	Type38 = 22566,
	Type39 = 22567,
	Type48 = 22576,
	Type49 = 22577,
	Type50 = 22578,
	Type51 = 22579,
	Type52 = 22580,
	Type53 = 22581,
	Type54 = 22582,
	Type55 = 22583,
	Empty = 0,
}

internal delegate void ActionCallback();

/// <summary>
/// Pack = 1 removes alignment padding, so Extent begins right after the last byte of Origin.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct EventPair {
	public PointStruct Origin;
	public SizeStruct Extent;
}

internal enum PovState : int {
	/// <summary>
	/// Unlike HatPosition, this enum's zero default is the centred value.
	/// </summary>
	Center = 0,
	Up = 1,
	Right = 2,
	Down = 3,
	Left = 4,
}
