/// <summary>
/// Declares twenty-five integer constants and nothing else; because they are const, any change must
/// be followed by recompiling the code that references them.
/// </summary>
internal class FlagSetF
{
	/// <summary>
	/// Smallest value of the group; each member is an independent literal, so changing this one
	/// does not shift or renumber the others.
	/// </summary>
	public const int Flag01 = 503316480;
	public const int Flag02 = 503349761;
	public const int Flag03 = 503382530;
	public const int Flag04 = 503415299;
	public const int Flag05 = 503366884;
	public const int Flag06 = 503317508;
	public const int Flag07 = 503333899;
	public const int Flag08 = 503399648;
	public const int Flag09 = 503333896;
	public const int Flag10 = 503333900;
	public const int Flag11 = 503333901;
	public const int Flag12 = 503317505;
	public const int Flag13 = 503366892;
	public const int Flag14 = 503399656;
	public const int Flag15 = 503317506;
	public const int Flag16 = 503333895;
	public const int Flag17 = 503317507;
	public const int Flag18 = 503334140;
	public const int Flag19 = 503333898;
	public const int Flag20 = 503333897;
	public const int Flag21 = 503317510;
	public const int Flag22 = 503317509;
	public const int Flag23 = 503334142;
	public const int Flag24 = 503317757;
	public const int Flag25 = 503334401;
}
