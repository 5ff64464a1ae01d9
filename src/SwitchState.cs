/// <summary>
/// Two-state switch: Off is 0 and On is 1.
/// </summary>
internal enum SwitchState
{
	Off = 0,
	On = 1
}
