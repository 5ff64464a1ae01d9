/// <summary>
/// Holds named integer constants and no other state. Item01 is 7 times 16777216 and is the smallest
/// value, and every other value falls below 134217728, which is Item01 plus 16777216.
/// </summary>
internal class CodeRangeSeven
{
	public const int Item01 = 117440512;

	public const int Item02 = 117588485;

	public const int Item03 = 117670403;

	public const int Item04 = 117473793;

	public const int Item05 = 117555716;

	public const int Item06 = 117506562;

	public const int Item07 = 117687528;

	public const int Item08 = 117457928;

	public const int Item09 = 117441537;

	public const int Item10 = 117490924;

	public const int Item11 = 117458174;

	public const int Item12 = 117949672;

	public const int Item13 = 117949668;

	public const int Item14 = 117441789;

	public const int Item15 = 117589228;

	public const int Item16 = 117458172;

	public const int Item17 = 117457927;

	/// <summary>
	/// Item18 is the largest value, 509164 above Item01.
	/// </summary>
	public const int Item18 = 117949676;

	public const int Item19 = 117523688;

	public const int Item20 = 117589220;

	public const int Item21 = 117490916;

	public const int Item22 = 117687520;

	public const int Item23 = 117457925;

	public const int Item24 = 117949664;

	public const int Item25 = 117441538;

	public const int Item26 = 117457924;

	public const int Item27 = 117523680;

	public const int Item28 = 117457929;

	public const int Item29 = 117457926;

	public const int Item30 = 117441539;

	/// <summary>
	/// Item31 closes the list, but its number says nothing of its size: it sits only 17921 above
	/// Item01.
	/// </summary>
	public const int Item31 = 117458433;

	/// <summary>
	/// An instance of this constructor carries no data, so the constants need no object.
	/// </summary>
	public CodeRangeSeven()
	{
	}
}
