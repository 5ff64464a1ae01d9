/// <summary>
/// Device kinds; Keyboard is zero and therefore the default value.
/// </summary>
internal enum InputDeviceType : int
{
	Keyboard = 0,

	Mouse = 1,

	Joystick = 2
}
