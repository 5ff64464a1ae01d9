/// <summary>
/// Lists the input backends; None is 0, so an unset value reads as None.
/// </summary>
internal enum InputBackend
{
	None,

	XInput,

	WindowsGamingInput
}
