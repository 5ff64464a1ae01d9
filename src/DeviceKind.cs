/// <summary>
/// Four device categories numbered from zero, with controllers before mouse and keyboard.
/// </summary>
internal enum DeviceKind : int {
	Joystick = 0,
	Gamepad = 1,
	Mouse = 2,
	Keyboard = 3,
};
