/// <summary>
/// Declares eighteen named int constants and no other members, each fixed at compile time in the
/// code that reads it.
/// </summary>
internal class StatusCodesD
{
	public const int CodeD01 = 201326592;

	public const int CodeD02 = 201359873;

	public const int CodeD03 = 201392642;

	public const int CodeD04 = 201344006;

	public const int CodeD05 = 201377004;

	public const int CodeD06 = 201344008;

	public const int CodeD07 = 201344254;

	public const int CodeD08 = 201376996;

	public const int CodeD09 = 201344252;

	public const int CodeD10 = 201327617;

	public const int CodeD11 = 201327620;

	public const int CodeD12 = 201409768;

	public const int CodeD13 = 201327619;

	public const int CodeD14 = 201409760;

	public const int CodeD15 = 201327869;

	public const int CodeD16 = 201344007;

	/// <summary>
	/// Unlike its neighbours, CodeD17 is internal rather than public, but the class itself is
	/// internal, so both kinds are reachable from the same places.
	/// </summary>
	internal const int CodeD17 = 201327618;

	public const int CodeD18 = 201327621;
}
