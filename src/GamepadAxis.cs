/// <summary>
/// Gamepad axis indices 0 to 5; MAX equals the axis count and INVALID is -1.
/// </summary>
internal enum GamepadAxis : int {
	INVALID = -1,
	LEFTX = 0,
	LEFTY = 1,
	RIGHTX = 2,
	RIGHTY = 3,
	TRIGGERLEFT = 4,
	TRIGGERRIGHT = 5,
	MAX = 6,
}
