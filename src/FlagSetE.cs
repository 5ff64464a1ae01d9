/// <summary>
/// Holds eighteen integer constants with no methods or state; code that reads them gets each value
/// inlined at compile time.
/// </summary>
internal class FlagSetE
{
	/// <summary>
	/// Every other member in this group is greater than Flag01.
	/// </summary>
	public const int Flag01 = 486539264;
	public const int Flag02 = 486605314;
	public const int Flag03 = 486572545;
	public const int Flag04 = 486556926;
	public const int Flag05 = 486540541;
	public const int Flag06 = 486622440;
	public const int Flag07 = 486556924;
	public const int Flag08 = 486540290;
	public const int Flag09 = 486540294;
	public const int Flag10 = 486589676;
	public const int Flag11 = 486556679;
	public const int Flag12 = 486540291;
	public const int Flag13 = 486540289;
	public const int Flag14 = 486589668;
	public const int Flag15 = 486622432;
	public const int Flag16 = 486540293;
	public const int Flag17 = 486540292;
	public const int Flag18 = 486557185;
}
