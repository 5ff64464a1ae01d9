/// <summary>
/// Eighteen integer constants with no methods or state. As const members they may appear in switch
/// case labels, and code compiled against them keeps the literal value, so changing one here needs
/// dependents recompiled. Declaration order and value order differ.
/// </summary>
internal class HidReportCodes
{
	public const int HidReportCode01 = 486539264;

	public const int HidReportCode02 = 486605314;

	public const int HidReportCode03 = 486572545;

	public const int HidReportCode04 = 486556926;

	public const int HidReportCode05 = 486540541;

	public const int HidReportCode06 = 486622440;

	public const int HidReportCode07 = 486556924;

	public const int HidReportCode08 = 486540290;

	public const int HidReportCode09 = 486540294;

	public const int HidReportCode10 = 486589676;

	public const int HidReportCode11 = 486556679;

	public const int HidReportCode12 = 486540291;

	public const int HidReportCode13 = 486540289;

	public const int HidReportCode14 = 486589668;

	public const int HidReportCode15 = 486622432;

	public const int HidReportCode16 = 486540293;

	public const int HidReportCode17 = 486540292;

	public const int HidReportCode18 = 486557185;
}
