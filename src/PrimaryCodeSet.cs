/// <summary>
/// Twenty-three integer constants lie in 184549376 to 184698092, a range no other set here
/// overlaps. Being consts, they can serve as switch labels. Their values are fixed into callers at
/// compile time, so editing one here changes nothing until dependent code is rebuilt.
/// </summary>
internal class PrimaryCodeSet
{
	/// <summary>
	/// This is the smallest value in the set. The names do not follow numeric order: Code04
	/// (184697347) is larger than Code05 (184566792).
	/// </summary>
	public const int Code01 = 184549376;

	public const int Code02 = 184582657;

	public const int Code03 = 184615426;

	public const int Code04 = 184697347;

	public const int Code05 = 184566792;

	public const int Code06 = 184550406;

	public const int Code07 = 184550405;

	public const int Code08 = 184550401;

	public const int Code09 = 184698084;

	public const int Code10 = 184566793;

	public const int Code11 = 184632544;

	public const int Code12 = 184599780;

	public const int Code13 = 184599788;

	public const int Code14 = 184567036;

	public const int Code15 = 184550403;

	public const int Code16 = 184698092;

	public const int Code17 = 184567038;

	public const int Code18 = 184632552;

	public const int Code19 = 184550653;

	public const int Code20 = 184550404;

	public const int Code21 = 184550407;

	public const int Code22 = 184550402;

	public const int Code23 = 184567297;
}
