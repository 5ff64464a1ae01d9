/// <summary>
/// Declares twenty-six integer constants and no logic; because the class is internal, only its own
/// assembly can read them.
/// </summary>
internal class FlagSetH
{
	/// <summary>
	/// Flag01 is below every other value here, and the remaining values are listed out of numeric
	/// order.
	/// </summary>
	public const int Flag01 = 167772160;
	public const int Flag02 = 167903745;
	public const int Flag03 = 167821827;
	public const int Flag04 = 167838210;
	public const int Flag05 = 167920868;
	public const int Flag06 = 167789577;
	public const int Flag07 = 167773186;
	public const int Flag08 = 167773437;
	public const int Flag09 = 167789578;
	public const int Flag10 = 167855328;
	public const int Flag11 = 168281324;
	public const int Flag12 = 168281312;
	public const int Flag13 = 167789575;
	public const int Flag14 = 167789820;
	public const int Flag15 = 168281316;
	public const int Flag16 = 167773185;
	public const int Flag17 = 167773189;
	public const int Flag18 = 167855336;
	public const int Flag19 = 167773188;
	public const int Flag20 = 167920876;
	public const int Flag21 = 167789574;
	public const int Flag22 = 167773187;
	public const int Flag23 = 167789576;
	public const int Flag24 = 167789822;
	public const int Flag25 = 168281320;
	public const int Flag26 = 167790081;
}
