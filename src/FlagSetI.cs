/// <summary>
/// Holds eighteen integer constants with no behaviour, each copied into its callers at compile
/// time.
/// </summary>
internal class FlagSetI
{
	/// <summary>
	/// Smallest value in this group; every later member is larger.
	/// </summary>
	public const int Flag01 = 201326592;
	public const int Flag02 = 201359873;
	public const int Flag03 = 201392642;
	public const int Flag04 = 201344006;
	public const int Flag05 = 201377004;
	public const int Flag06 = 201344008;
	public const int Flag07 = 201344254;
	public const int Flag08 = 201376996;
	public const int Flag09 = 201344252;
	public const int Flag10 = 201327617;
	public const int Flag11 = 201327620;
	public const int Flag12 = 201409768;
	public const int Flag13 = 201327619;
	public const int Flag14 = 201409760;
	public const int Flag15 = 201327869;
	public const int Flag16 = 201344007;

	/// <summary>
	/// Marked internal where its neighbours are public, yet because the class itself is internal,
	/// every member here is reachable from the same code.
	/// </summary>
	internal const int Flag17 = 201327618;

	public const int Flag18 = 201327621;
}
