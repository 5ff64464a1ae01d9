/// <summary>
/// Off is zero and On is one, following declaration order.
/// </summary>
internal enum ToggleState
{
	Off,
	On
}
