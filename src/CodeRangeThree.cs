/// <summary>
/// Holds named integer constants and no other state. Item01, which is 3 times 16777216, is the
/// smallest value, and each other value stays below 67108864.
/// </summary>
internal class CodeRangeThree
{
	public const int Item01 = 50331648;

	public const int Item02 = 50614789;

	public const int Item03 = 50416134;

	public const int Item04 = 50565635;

	public const int Item05 = 50463236;

	public const int Item06 = 50366977;

	public const int Item07 = 50397698;

	public const int Item08 = 50414824;

	/// <summary>
	/// Item09, at 50840812, is the largest value, 509164 above Item01.
	/// </summary>
	public const int Item09 = 50840812;

	public const int Item10 = 50355205;

	public const int Item11 = 50349310;

	public const int Item12 = 50384100;

	public const int Item13 = 50355204;

	public const int Item14 = 50582752;

	public const int Item15 = 50334722;

	public const int Item16 = 50414816;

	public const int Item17 = 50351110;

	public const int Item18 = 50384108;

	public const int Item19 = 50480356;

	public const int Item20 = 50351111;

	public const int Item21 = 50334721;

	public const int Item22 = 50480364;

	public const int Item23 = 50349308;

	/// <summary>
	/// Item24 is the value closest to Item01, only 1277 above it.
	/// </summary>
	public const int Item24 = 50332925;

	public const int Item25 = 50840804;

	public const int Item26 = 50334723;

	public const int Item27 = 50349569;

	/// <summary>
	/// Const fields are inlined into the code that reads them, so callers see a changed value only
	/// once rebuilt.
	/// </summary>
	public CodeRangeThree()
	{
	}
}
