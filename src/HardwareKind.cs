/// <summary>
/// Byte-backed; Mouse through Wheel take 2 to 8 implicitly, leaving gaps before Tablet (11) and
/// Custom (19).
/// </summary>
internal enum HardwareKind : byte
{
	Keyboard = 1,
	Mouse,
	Gamepad,
	Joystick,
	Touchpad,
	Sensor,
	Pedal,
	Wheel,
	Tablet = 11,
	Custom = 19
}
