/// <summary>
/// Twenty integer constants lie between 553648128 and 554157292, the highest range among these sets
/// and separate from all of them. They are distinct consts, fixed into callers at compile time.
/// </summary>
internal class TertiaryCodeSet
{
	public const int Code01 = 553648128;

	public const int Code02 = 553681409;

	public const int Code03 = 553714178;

	/// <summary>
	/// Code14, Code15, this one and Code08 cluster four apart at the top, 554157280 to 554157292.
	/// </summary>
	public const int Code04 = 554157288;

	public const int Code05 = 553649154;

	public const int Code06 = 553698532;

	public const int Code07 = 553649157;

	public const int Code08 = 554157292;

	public const int Code09 = 553665790;

	public const int Code10 = 553665788;

	public const int Code11 = 553731304;

	public const int Code12 = 553731296;

	public const int Code13 = 553649155;

	public const int Code14 = 554157280;

	public const int Code15 = 554157284;

	public const int Code16 = 553649156;

	public const int Code17 = 553698540;

	public const int Code18 = 553649153;

	public const int Code19 = 553649405;

	public const int Code20 = 553666049;
}
