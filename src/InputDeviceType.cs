/// <summary>
/// Input device types: Keyboard zero, Mouse one, Joystick two.
/// </summary>
internal enum InputDeviceType : int {
	Keyboard = 0,
	Mouse = 1,
	Joystick = 2,
}
