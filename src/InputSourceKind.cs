/// <summary>
/// The kinds of input source; Joystick is zero, so a default value means Joystick.
/// </summary>
internal enum InputSourceKind
{
	Joystick,
	Gamepad,
	Mouse,
	Keyboard
}
