/// <summary>
/// The ways of reading input; None is zero and so the default value.
/// </summary>
internal enum InputMethod
{
	None,
	RawInput,
	DirectInput,
	XInput,
	ManualHID
}
