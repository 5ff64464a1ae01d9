/// <summary>
/// Holds twenty-five named integer constants and nothing else. All values fall between 503316480
/// and 503415299 and are pairwise distinct, so each can be a separate switch case.
/// </summary>
internal class ResultCodesB
{
	/// <summary>
	/// As const fields, these values are compiled into every place that uses them, so changing one
	/// requires rebuilding that code.
	/// </summary>
	public const int Code01 = 503316480;

	public const int Code02 = 503349761;

	public const int Code03 = 503382530;

	public const int Code04 = 503415299;

	public const int Code05 = 503366884;

	public const int Code06 = 503317508;

	public const int Code07 = 503333899;

	public const int Code08 = 503399648;

	public const int Code09 = 503333896;

	public const int Code10 = 503333900;

	public const int Code11 = 503333901;

	public const int Code12 = 503317505;

	public const int Code13 = 503366892;

	public const int Code14 = 503399656;

	public const int Code15 = 503317506;

	public const int Code16 = 503333895;

	public const int Code17 = 503317507;

	public const int Code18 = 503334140;

	public const int Code19 = 503333898;

	public const int Code20 = 503333897;

	public const int Code21 = 503317510;

	public const int Code22 = 503317509;

	public const int Code23 = 503334142;

	public const int Code24 = 503317757;

	public const int Code25 = 503334401;
}
