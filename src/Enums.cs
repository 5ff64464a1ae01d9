using System;

internal enum ClockSource : int {
	Local = 0,
	System = 1
}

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
	/// NoLegacy equals PageOnly plus 16, so testing it with HasFlag is also true when only PageOnly
	/// is set.
	/// </summary>
	NoLegacy = 48,
	InputSink = 256,
	CaptureMouse = 512,
	/// <summary>
	/// NoHotKeys shares the value 512 with CaptureMouse, so a flag set cannot tell them apart.
	/// </summary>
	NoHotKeys = 512,
	AppKeys = 1024,
	ExclusiveInputSink = 4096,
	DeviceNotify = 8192
}

[Flags]
internal enum EffectParameterFlags : int {
	None = 0,
	Duration = 1,
	SamplePeriod = 2,
	Gain = 4,
	TriggerButton = 8,
	TriggerRepeatInterval = 16,
	Axes = 32,
	Direction = 64,
	Envelope = 128,
	TypeSpecificParameters = 256,
	StartDelay = 512,
	/// <summary>
	/// AllExceptDelay is the nine low flags, 511; All adds StartDelay for 1023.
	/// </summary>
	AllExceptDelay = 511,
	All = 1023,
	Start = 536870912,
	NoRestart = 1073741824,
	/// <summary>
	/// NoDownload is the sign bit, so this value is negative and signed shifts or comparisons will
	/// misread it.
	/// </summary>
	NoDownload = -2147483648
}

internal enum ShareMode : int {
	Shared = 0,
	Exclusive = 1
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

[Flags]
internal enum MouseMoveFlags : int {
	/// <summary>
	/// MoveRelative is zero, so it is the absence of MoveAbsolute and can never be tested with
	/// HasFlag.
	/// </summary>
	MoveRelative = 0,
	MoveAbsolute = 1,
	VirtualDesktop = 2,
	AttributesChanged = 4,
	MoveNoCoalesce = 8
}

[Flags]
internal enum MouseButtonFlags : int {
	None = 0,
	LeftButtonDown = 1,
	LeftButtonUp = 2,
	RightButtonDown = 4,
	RightButtonUp = 8,
	MiddleButtonDown = 16,
	MiddleButtonUp = 32,
	/// <summary>
	/// Button1 to Button3 alias the left, right and middle values, so a switch over this enum
	/// cannot list both names.
	/// </summary>
	Button1Down = 1,
	Button1Up = 2,
	Button2Down = 4,
	Button2Up = 8,
	Button3Down = 16,
	Button3Up = 32,
	Button4Down = 64,
	Button4Up = 128,
	Button5Down = 256,
	Button5Up = 512,
	MouseWheel = 1024
}

internal enum ScalingMode : int {
	Undefined = 0,
	Integer = 1,
	PowerOfTwo = 2,
	FractionalOdd = 3,
	FractionalEven = 4
}

internal enum OverlapMode : int {
	NonOverlapped = 0,
	Overlapped = 1
}

internal enum FilterMode : int {
	Default = 0,
	NoFiltering = 1,
	CustomFiltering = 2
}
