/// <summary>
/// Defines twenty integer constants as compile-time values with no behaviour, for use by any code
/// that can see this internal class.
/// </summary>
internal class ConstantSetC
{
	/// <summary>
	/// Every other constant in this class is larger than Value01.
	/// </summary>
	public const int Value01 = 553648128;
	public const int Value02 = 553681409;
	public const int Value03 = 553714178;
	public const int Value04 = 554157288;
	public const int Value05 = 553649154;
	public const int Value06 = 553698532;
	public const int Value07 = 553649157;
	/// <summary>
	/// Largest value in the set. Its numbered neighbours can be far smaller, as Value09 shows.
	/// </summary>
	public const int Value08 = 554157292;
	public const int Value09 = 553665790;
	public const int Value10 = 553665788;
	public const int Value11 = 553731304;
	public const int Value12 = 553731296;
	public const int Value13 = 553649155;
	public const int Value14 = 554157280;
	public const int Value15 = 554157284;
	public const int Value16 = 553649156;
	public const int Value17 = 553698540;
	public const int Value18 = 553649153;
	public const int Value19 = 553649405;
	public const int Value20 = 553666049;
}
