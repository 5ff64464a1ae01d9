using System;
using Rewired;

/// <summary>
/// The order differs from DeviceClass (Keyboard is 0 here, Mouse is 0 there), so a direct cast
/// between the two swaps them.
/// </summary>
internal enum InputDeviceType
{
	Keyboard,
	Mouse,
	Joystick
}
internal enum DeviceClass
{
	Mouse,
	Keyboard,
	HumanInputDevice
}
[Flags]
internal enum ForceEffectType
{
	/// <summary>
	/// The low byte holds a type number, not bits: Periodic (3) equals ConstantForce | RampForce.
	/// Mask with Hardware before comparing. Real flags start at 0x200.
	/// </summary>
	All = 0,
	ConstantForce = 1,
	RampForce = 2,
	Periodic = 3,
	Condition = 4,
	CustomForce = 5,
	Hardware = 0xFF,
	Attack = 0x200,
	Fade = 0x400,
	Saturation = 0x800,
	TwoCoefficients = 0x1000,
	TwoSaturations = 0x2000,
	DeadBand = 0x4000,
	StartDelay = 0x8000,
	None = 0
}
internal enum DeviceKind
{
	[CustomObfuscation(rename = false)]
	Joystick,
	[CustomObfuscation(rename = false)]
	Gamepad
}
internal enum JoystickStateOffset
{
	/// <summary>
	/// X, Y and Z are four bytes apart; button bytes follow one per byte from offset 12.
	/// </summary>
	X = 0,
	Y = 4,
	Z = 8,
	Buttons0 = 12,
	Buttons1 = 13,
	Buttons2 = 14,
	Buttons3 = 15,
	Buttons4 = 16,
	Buttons5 = 17,
	Buttons6 = 18,
	Buttons7 = 19
}
[Flags]
internal enum EffectCommand
{
	Reset = 1,
	StopAll = 2,
	Pause = 4,
	Continue = 8,
	SetActuatorsOn = 0x10,
	SetActuatorsOff = 0x20
}
internal enum XInputVersion
{
	None,
	XINPUT_9_1_0,
	XINPUT_1_1,
	XINPUT_1_2,
	XINPUT_1_3,
	XINPUT_1_4
}
[Flags]
internal enum OpenFlags
{
	Write = 1,
	Exclusive = 2,
	OnlyOnce = 4
}
internal enum HidSource
{
	None,
	RawInput,
	DirectInput,
	XInput,
	ManualHID
}
