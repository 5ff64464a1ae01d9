/// <summary>
/// Holds a second group of named integer constants with no logic; being const, the values can serve
/// as switch case labels or attribute arguments.
/// </summary>
internal class FlagSetB
{
	/// <summary>
	/// Smallest value in this group; the rest follow no numeric order, so sorting by name does not
	/// sort by value.
	/// </summary>
	public const int Flag01 = 536870912;
	public const int Flag02 = 536904193;
	public const int Flag03 = 536936962;
	public const int Flag04 = 536888572;
	public const int Flag05 = 536872189;
	public const int Flag06 = 536921324;
	public const int Flag07 = 536954088;
	public const int Flag08 = 536888327;
	public const int Flag09 = 536921316;
	public const int Flag10 = 536871941;
	public const int Flag11 = 536888574;
	public const int Flag12 = 536888326;
	public const int Flag13 = 536871939;
	public const int Flag14 = 536954080;
	public const int Flag15 = 536871938;
	public const int Flag16 = 536871937;
	public const int Flag17 = 536871940;
	public const int Flag18 = 536888833;
}
