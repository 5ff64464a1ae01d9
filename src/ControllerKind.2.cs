/// <summary>
/// Two controller kinds whose values equal DeviceKind's Joystick and Gamepad entries.
/// </summary>
internal enum ControllerKind : int {
	Joystick = 0,
	Gamepad = 1,
};
