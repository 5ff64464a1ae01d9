/// <summary>
/// Byte-backed values zero through three, plus 255 as the byte maximum.
/// </summary>
internal enum Kind : byte
{
	Value0 = 0,
	Value1 = 1,
	Value2 = 2,
	Value3 = 3,
	Value255 = byte.MaxValue
}
