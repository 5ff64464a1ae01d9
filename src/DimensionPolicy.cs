/// <summary>
/// Dimension policy values, where Undefined is zero, so a default-initialized value reads as
/// Undefined.
/// </summary>
internal enum DimensionPolicy
{
	Undefined,
	Integer,
	PowerOfTwo,
	FractionalOdd,
	FractionalEven
}
