/// <summary>
/// The input backends; None is zero and so the default value.
/// </summary>
internal enum InputBackend
{
	None,
	XInput,
	WindowsGamingInput
}
