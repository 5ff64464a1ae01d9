/// <summary>
/// Eight plain sequential values, zero through seven, not marked as flags.
/// </summary>
internal enum ChannelIndex
{
	Value0 = 0,
	Value1 = 1,
	Value2 = 2,
	Value3 = 3,
	Value4 = 4,
	Value5 = 5,
	Value6 = 6,
	Value7 = 7
}
