/// <summary>
/// Holds twenty-seven distinct integer constants from 50331648 to 50840812, the lowest range of the
/// four classes. A value from here therefore never equals one from ResultCodesA, ResultCodesB or
/// ResultCodesC.
/// </summary>
internal class ResultCodesD
{
	/// <summary>
	/// Code01 is the minimum. Code21, Code15 and Code26 are the consecutive values 50334721,
	/// 50334722 and 50334723, even though their names are far apart.
	/// </summary>
	public const int Code01 = 50331648;

	public const int Code02 = 50614789;

	public const int Code03 = 50416134;

	public const int Code04 = 50565635;

	public const int Code05 = 50463236;

	public const int Code06 = 50366977;

	public const int Code07 = 50397698;

	public const int Code08 = 50414824;

	public const int Code09 = 50840812;

	public const int Code10 = 50355205;

	public const int Code11 = 50349310;

	public const int Code12 = 50384100;

	public const int Code13 = 50355204;

	public const int Code14 = 50582752;

	public const int Code15 = 50334722;

	public const int Code16 = 50414816;

	public const int Code17 = 50351110;

	public const int Code18 = 50384108;

	public const int Code19 = 50480356;

	public const int Code20 = 50351111;

	public const int Code21 = 50334721;

	public const int Code22 = 50480364;

	public const int Code23 = 50349308;

	public const int Code24 = 50332925;

	public const int Code25 = 50840804;

	public const int Code26 = 50334723;

	public const int Code27 = 50349569;
}
