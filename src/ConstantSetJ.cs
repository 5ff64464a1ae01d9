/// <summary>
/// Declares eighteen integer constants for use by name. Since they are const, their values are
/// inlined into code that reads them.
/// </summary>
internal class ConstantSetJ
{
	/// <summary>
	/// Lowest value in the set; the other seventeen are all above it.
	/// </summary>
	public const int Value01 = 201326592;
	public const int Value02 = 201359873;
	public const int Value03 = 201392642;
	public const int Value04 = 201344006;
	public const int Value05 = 201377004;
	public const int Value06 = 201344008;
	public const int Value07 = 201344254;
	public const int Value08 = 201376996;
	public const int Value09 = 201344252;
	public const int Value10 = 201327617;
	public const int Value11 = 201327620;
	/// <summary>
	/// Value12 is the largest member, with Value14 just below it.
	/// </summary>
	public const int Value12 = 201409768;
	public const int Value13 = 201327619;
	public const int Value14 = 201409760;
	public const int Value15 = 201327869;
	public const int Value16 = 201344007;
	internal const int Value17 = 201327618;
	public const int Value18 = 201327621;
}
