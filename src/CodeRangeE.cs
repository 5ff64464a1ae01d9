/// <summary>
/// Holds named integer constants and no other state. Item01, which is 30 times 16777216, is the
/// smallest value, and all the others stay under 520093696.
/// </summary>
internal class CodeRangeE
{
	public const int Item01 = 503316480;

	public const int Item02 = 503349761;

	public const int Item03 = 503382530;

	public const int Item04 = 503415299;

	/// <summary>
	/// Item05 is lower than Item04, so the Item numbers do not track value order.
	/// </summary>
	public const int Item05 = 503366884;

	public const int Item06 = 503317508;

	public const int Item07 = 503333899;

	public const int Item08 = 503399648;

	public const int Item09 = 503333896;

	public const int Item10 = 503333900;

	public const int Item11 = 503333901;

	public const int Item12 = 503317505;

	public const int Item13 = 503366892;

	public const int Item14 = 503399656;

	public const int Item15 = 503317506;

	public const int Item16 = 503333895;

	public const int Item17 = 503317507;

	public const int Item18 = 503334140;

	public const int Item19 = 503333898;

	public const int Item20 = 503333897;

	public const int Item21 = 503317510;

	public const int Item22 = 503317509;

	public const int Item23 = 503334142;

	/// <summary>
	/// Const values are compiled into the code that reads them, so a change here reaches callers
	/// only after they are rebuilt.
	/// </summary>
	public const int Item24 = 503317757;

	public const int Item25 = 503334401;

	/// <summary>
	/// The constructor has no state to set.
	/// </summary>
	public CodeRangeE()
	{
	}
}
