/*
 * Declares byte offsets into a joystick state block, flags for opening a device, and the backends
 * a HID device can come from.
 */
using System;
using Rewired;
internal enum JoystickStateOffset
{
	X = 0,
	Y = 4,
	Z = 8,
	/// <summary>
	/// The axes take 4 bytes each, and the buttons follow at one byte apiece from offset 12.
	/// </summary>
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
