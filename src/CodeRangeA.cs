/// <summary>
/// Groups named integer constants and holds no other state. Item01 is the smallest value, and every
/// other constant lies below Item01 plus 16777216.
/// </summary>
internal class CodeRangeA
{
	/// <summary>
	/// Item01 is 10 times 16777216. Item02, for example, sits 131585 above it.
	/// </summary>
	public const int Item01 = 167772160;

	public const int Item02 = 167903745;

	public const int Item03 = 167821827;

	public const int Item04 = 167838210;

	public const int Item05 = 167920868;

	public const int Item06 = 167789577;

	public const int Item07 = 167773186;

	public const int Item08 = 167773437;

	public const int Item09 = 167789578;

	public const int Item10 = 167855328;

	public const int Item11 = 168281324;

	public const int Item12 = 168281312;

	public const int Item13 = 167789575;

	public const int Item14 = 167789820;

	public const int Item15 = 168281316;

	public const int Item16 = 167773185;

	public const int Item17 = 167773189;

	public const int Item18 = 167855336;

	public const int Item19 = 167773188;

	public const int Item20 = 167920876;

	public const int Item21 = 167789574;

	public const int Item22 = 167773187;

	public const int Item23 = 167789576;

	public const int Item24 = 167789822;

	public const int Item25 = 168281320;

	public const int Item26 = 167790081;

	/// <summary>
	/// The values are const, so they are read through the type, and an instance of this empty
	/// constructor carries nothing.
	/// </summary>
	public CodeRangeA()
	{
	}
}
