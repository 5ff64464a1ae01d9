/// <summary>
/// Three plain values, zero through two, with zero as the default.
/// </summary>
internal enum Mode
{
	Value0 = 0,
	Value1 = 1,
	Value2 = 2
}
