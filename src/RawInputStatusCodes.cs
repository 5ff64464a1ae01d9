/// <summary>
/// Twenty integer constants with no behavior, addressed through the class name since instances
/// carry nothing. Being const, they are valid in switch case labels, and code compiled against them
/// keeps its own copy of each value until recompiled. Suffix numbers follow declaration order, not
/// the order of the values.
/// </summary>
internal class RawInputStatusCodes
{
	public const int RawInputStatusCode01 = 553648128;

	public const int RawInputStatusCode02 = 553681409;

	public const int RawInputStatusCode03 = 553714178;

	public const int RawInputStatusCode04 = 554157288;

	public const int RawInputStatusCode05 = 553649154;

	public const int RawInputStatusCode06 = 553698532;

	public const int RawInputStatusCode07 = 553649157;

	public const int RawInputStatusCode08 = 554157292;

	public const int RawInputStatusCode09 = 553665790;

	public const int RawInputStatusCode10 = 553665788;

	public const int RawInputStatusCode11 = 553731304;

	public const int RawInputStatusCode12 = 553731296;

	public const int RawInputStatusCode13 = 553649155;

	public const int RawInputStatusCode14 = 554157280;

	public const int RawInputStatusCode15 = 554157284;

	public const int RawInputStatusCode16 = 553649156;

	public const int RawInputStatusCode17 = 553698540;

	public const int RawInputStatusCode18 = 553649153;

	public const int RawInputStatusCode19 = 553649405;

	public const int RawInputStatusCode20 = 553666049;
}
