/*
 * Declares plain enums for input, rendering and audio settings; several are [Flags] sets that
 * callers combine bitwise.
 */
using System;

[Flags]
internal enum MouseWheelFlags
{
	/// <summary>
	/// MoveRelative is 0, so it is the absence of the other bits, and HasFlag(MoveRelative) is true
	/// for every value.
	/// </summary>
	MoveRelative = 0,
	MoveAbsolute = 1,
	VirtualDesktop = 2,
	AttributesChanged = 4,
	MoveNoCoalesce = 8
}
internal enum ShaderMinimumPrecision
{
	MinimumPrecisionDefault,
	/// <summary>
	/// The values from 1 to 5 are sequential, while the two Any entries sit apart at 0xF0 and 0xF1.
	/// </summary>
	MinimumPrecisionFloat16 = 1,
	MinimumPrecisionFloat28 = 2,
	MinimumPrecisionReserved = 3,
	MinimumPrecisionSInt16 = 4,
	MinimumPrecisionUInt16 = 5,
	MinimumPrecisionAny16 = 0xF0,
	MinimumPrecisionAny10 = 0xF1
}
internal enum ExecutionMode
{
	Synchronous = 0,
	Asynchronous = 1
}
[Flags]
internal enum InputEventData
{
	Remove = 1,
	Exclude = 0x10,
	PageOnly = 0x20,
	/// <summary>
	/// NoLegacy equals Exclude | PageOnly (0x10 | 0x20 = 0x30), so testing for it matches only when
	/// both bits are set.
	/// </summary>
	NoLegacy = 0x30,
	InputSink = 0x100,
	CaptureMouse = 0x200,
	/// <summary>
	/// NoHotKeys shares 0x200 with CaptureMouse, so the two cannot be told apart once combined.
	/// </summary>
	NoHotKeys = 0x200,
	AppKeys = 0x400,
	ExclusiveInputSink = 0x1000,
	DeviceNotify = 0x2000,
	None = 0
}
[Flags]
internal enum PositionFormat
{
	ObjectIds = 1,
	ObjectOffsets = 2,
	Cartesian = 0x10,
	Polar = 0x20,
	Spherical = 0x40,
	None = 0
}
/// <summary>
/// Byte-backed and ordered, so levels can be compared numerically: Full &gt; Medium &gt; Low &gt;
/// Empty.
/// </summary>
internal enum DetailLevel : byte
{
	Empty = 0,
	Low = 1,
	Medium = 2,
	Full = 3
}
[Flags]
internal enum DownloadFlags
{
	Solo = 1,
	/// <summary>
	/// int.MinValue sets only the sign bit, so any set containing it is a negative int.
	/// </summary>
	NoDownload = int.MinValue,
	None = 0
}
internal enum GamepadAxis
{
	INVALID = -1,
	LEFTX = 0,
	LEFTY = 1,
	RIGHTX = 2,
	RIGHTY = 3,
	TRIGGERLEFT = 4,
	TRIGGERRIGHT = 5,
	/// <summary>
	/// MAX is one past the last real axis (6), which suits it as an array length or loop bound;
	/// INVALID sits below at -1.
	/// </summary>
	MAX = 6
}
internal enum ButtonLabel
{
	None = 0,
	XboxBack = 1,
	XboxStart = 2,
	XboxMenu = 3,
	XboxView = 4,
	XboxUp = 5,
	XboxDown = 6,
	XboxLeft = 7,
	XboxRight = 8,
	XboxA = 9,
	XboxB = 10,
	XboxX = 11,
	XboxY = 12,
	XboxLeftBumper = 13,
	XboxLeftTrigger = 14,
	XboxLeftStickButton = 15,
	XboxRightBumper = 16,
	XboxRightTrigger = 17,
	XboxRightStickButton = 18,
	XboxPaddle1 = 19,
	XboxPaddle2 = 20,
	XboxPaddle3 = 21,
	XboxPaddle4 = 22,
	Mode = 23,
	Select = 24,
	Menu = 25,
	View = 26,
	Back = 27,
	Start = 28,
	Options = 29,
	Share = 30,
	Up = 31,
	Down = 32,
	Left = 33,
	Right = 34,
	LetterA = 35,
	LetterB = 36,
	LetterC = 37,
	LetterL = 38,
	LetterR = 39,
	LetterX = 40,
	LetterY = 41,
	LetterZ = 42,
	Cross = 43,
	Circle = 44,
	Square = 45,
	Triangle = 46,
	LeftBumper = 47,
	LeftTrigger = 48,
	LeftStickButton = 49,
	Left1 = 50,
	Left2 = 51,
	Left3 = 52,
	RightBumper = 53,
	RightTrigger = 54,
	RightStickButton = 55,
	Right1 = 56,
	Right2 = 57,
	Right3 = 58,
	Paddle1 = 59,
	Paddle2 = 60,
	Paddle3 = 61,
	Paddle4 = 62,
	Plus = 63,
	Minus = 64,
	DownLeftArrow = 65,
	DialLeft = 66,
	DialRight = 67,
	Suspension = 68
}
[Flags]
internal enum TextAlignment
{
	/// <summary>
	/// Centered and Middle are both 0: horizontal bits are 1 and 2 and vertical bits are 4 and 8,
	/// so an unset axis reads as centred, e.g. Left | Top = 5.
	/// </summary>
	Centered = 0,
	Left = 1,
	Right = 2,
	Middle = 0,
	Top = 4,
	Bottom = 8
}
internal enum PrimitiveType
{
	Undefined = 0,
	Point = 1,
	Line = 2,
	TriangleClockwise = 3,
	TriangleCounterclockwise = 4
}
internal enum AudioSessionStatus
{
	AudioSessionStateInactive = 0,
	AudioSessionStateActive = 1,
	AudioSessionStateExpired = 2
}
