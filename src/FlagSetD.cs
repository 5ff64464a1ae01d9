/// <summary>
/// Defines twenty integer constants with no behaviour; the internal class keeps them visible only
/// inside its assembly.
/// </summary>
internal class FlagSetD
{
	/// <summary>
	/// Flag01 is the smallest of the twenty, and member numbering does not track value order.
	/// </summary>
	public const int Flag01 = 553648128;
	public const int Flag02 = 553681409;
	public const int Flag03 = 553714178;
	public const int Flag04 = 554157288;
	public const int Flag05 = 553649154;
	public const int Flag06 = 553698532;
	public const int Flag07 = 553649157;
	public const int Flag08 = 554157292;
	public const int Flag09 = 553665790;
	public const int Flag10 = 553665788;
	public const int Flag11 = 553731304;
	public const int Flag12 = 553731296;
	public const int Flag13 = 553649155;
	public const int Flag14 = 554157280;
	public const int Flag15 = 554157284;
	public const int Flag16 = 553649156;
	public const int Flag17 = 553698540;
	public const int Flag18 = 553649153;
	public const int Flag19 = 553649405;
	public const int Flag20 = 553666049;
}
