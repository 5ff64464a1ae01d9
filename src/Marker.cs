/// <summary>
/// Single-member enumeration whose only value is zero, its default.
/// </summary>
internal enum Marker
{
	Value0 = 0
}
