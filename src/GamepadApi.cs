internal enum GamepadApi
{
	None,
	XInput,
	WindowsGamingInput
}
