/// <summary>
/// Three device kinds, numbered zero to two in declaration order.
/// </summary>
internal enum InputDeviceType
{
	Keyboard,
	Mouse,
	Joystick
}
