/// <summary>
/// Three levels numbered zero to two, with zero as the default.
/// </summary>
internal enum Severity
{
	Value0 = 0,
	Value1 = 1,
	Value2 = 2
}
