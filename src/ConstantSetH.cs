/// <summary>
/// Defines twenty-seven named integer constants with no behaviour. Their values are substituted
/// into the code that uses them when that code is compiled.
/// </summary>
internal class ConstantSetH
{
	/// <summary>
	/// Value01 is the smallest value in the set, below all twenty-six others.
	/// </summary>
	public const int Value01 = 50331648;
	public const int Value02 = 50614789;
	public const int Value03 = 50416134;
	public const int Value04 = 50565635;
	public const int Value05 = 50463236;
	public const int Value06 = 50366977;
	public const int Value07 = 50397698;
	public const int Value08 = 50414824;
	/// <summary>
	/// Largest member; Value25 is the next below it. Code must compare the values themselves, not
	/// their suffixes, to learn their order.
	/// </summary>
	public const int Value09 = 50840812;
	public const int Value10 = 50355205;
	public const int Value11 = 50349310;
	public const int Value12 = 50384100;
	public const int Value13 = 50355204;
	public const int Value14 = 50582752;
	public const int Value15 = 50334722;
	public const int Value16 = 50414816;
	public const int Value17 = 50351110;
	public const int Value18 = 50384108;
	public const int Value19 = 50480356;
	public const int Value20 = 50351111;
	public const int Value21 = 50334721;
	public const int Value22 = 50480364;
	public const int Value23 = 50349308;
	public const int Value24 = 50332925;
	public const int Value25 = 50840804;
	public const int Value26 = 50334723;
	public const int Value27 = 50349569;
}
