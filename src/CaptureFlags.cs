/*
 * Capture state bits; Changed is Held and Released together, and Extended equals Extra.
 */
using System;

[Flags]
internal enum CaptureFlags
{
	Pressed = 1,
	Held = 0x10,
	Released = 0x20,
	Changed = 0x30,
	InputSink = 0x100,
	Extended = 0x200,
	Extra = 0x200,
	Dragging = 0x400,
	Focused = 0x1000,
	DeviceNotify = 0x2000,
	None = 0
}
