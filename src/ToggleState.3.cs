/// <summary>
/// Two values, zero and one; default instances hold Value0.
/// </summary>
internal enum ToggleState
{
	Value0 = 0,
	Value1 = 1
}
