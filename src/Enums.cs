/*
 * Declares the named constants used by the input, audio and window code. The Flags enums combine
 * their members by bitwise OR, and the others name single values.
 */
using System;

internal enum ClockSource : int {
	Local = 0,
	System = 1
}

/// <summary>
/// Backed by byte, so Unknown takes 255, the largest value the type can hold, set well apart from
/// the kinds numbered 0 to 3.
/// </summary>
internal enum BatteryKind : byte {
	Disconnected = 0,
	Wired = 1,
	Alkaline = 2,
	Nimh = 3,
	Unknown = 255
}

[Flags]
internal enum SerializationFlags : int {
	None = 0,
	ObjectIds = 1,
	ObjectOffsets = 2,
	Cartesian = 16,
	Polar = 32,
	Spherical = 64
}

[Flags]
internal enum RawInputDeviceFlags : int {
	None = 0,
	Remove = 1,
	Exclude = 16,
	PageOnly = 32,
	/// <summary>
	/// 48 is Exclude plus PageOnly, so HasFlag(NoLegacy) is true only when both of those bits are
	/// set.
	/// </summary>
	NoLegacy = 48,
	InputSink = 256,
	CaptureMouse = 512,
	/// <summary>
	/// Shares the 512 bit with CaptureMouse, so a value holding either one reads as holding both.
	/// </summary>
	NoHotKeys = 512,
	AppKeys = 1024,
	ExclusiveInputSink = 4096,
	DeviceNotify = 8192
}

[Flags]
internal enum AudioCapabilityFlags : short {
	None = 0,
	VoiceSupported = 4
}

internal enum WindowLayerKind : int {
	Configuration = 1,
	Overlay = 2
}

internal enum RawInputType : int {
	Input = 268435459,
	Header = 268435461
}

internal enum ScalingMode : int {
	Undefined = 0,
	Integer = 1,
	PowerOfTwo = 2,
	FractionalOdd = 3,
	FractionalEven = 4
}
