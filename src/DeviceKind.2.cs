/// <summary>
/// Byte-sized device categories; numbering starts at 1, with gaps before Remote and VirtualDevice.
/// </summary>
internal enum DeviceKind : byte
{
	Keyboard = 1,
	Mouse,
	Gamepad,
	Joystick,
	Touchpad,
	Stylus,
	Camera,
	Sensor,
	Remote = 11,
	VirtualDevice = 19
}
