/// <summary>
/// Two independent boolean fields, IsPressed and IsChanged; a default-initialized value leaves both
/// false.
/// </summary>
internal struct ButtonStatePair
{
	public bool IsPressed;

	public bool IsChanged;
}
