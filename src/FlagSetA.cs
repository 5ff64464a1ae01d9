/// <summary>
/// Groups named integer constants with no behaviour; each value is fixed at compile time and copied
/// into the code that reads it, and the internal class limits their use to its own assembly.
/// </summary>
internal class FlagSetA
{
	/// <summary>
	/// Flag01 holds the smallest value of the group, and every other member here is larger.
	/// </summary>
	public const int Flag01 = 16777216;
	public const int Flag02 = 16812545;
	public const int Flag03 = 17011202;
	public const int Flag04 = 17043971;
	public const int Flag05 = 16861700;
	public const int Flag06 = 16794631;
	public const int Flag07 = 16780290;
	public const int Flag08 = 16829676;
	public const int Flag09 = 16784387;
	public const int Flag10 = 16794629;
	public const int Flag11 = 16794633;
	public const int Flag12 = 16780289;
	public const int Flag13 = 16794632;
	public const int Flag14 = 16794876;
	public const int Flag15 = 17286372;
	public const int Flag16 = 16794878;
	public const int Flag17 = 16778493;
	public const int Flag18 = 17028320;
	public const int Flag19 = 16796676;
	public const int Flag20 = 16829668;
	public const int Flag21 = 17286380;
	public const int Flag22 = 16794630;
	public const int Flag23 = 16795137;
}
