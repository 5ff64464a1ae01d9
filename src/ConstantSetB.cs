/// <summary>
/// Groups twenty-three integer constants under one class name. Being const, they can serve as
/// switch case labels and attribute arguments, and the class carries no state of its own.
/// </summary>
internal class ConstantSetB
{
	/// <summary>
	/// Smallest member of the set. Each of the other twenty-two values is greater than this one.
	/// </summary>
	public const int Value01 = 184549376;
	public const int Value02 = 184582657;
	public const int Value03 = 184615426;
	public const int Value04 = 184697347;
	public const int Value05 = 184566792;
	public const int Value06 = 184550406;
	public const int Value07 = 184550405;
	public const int Value08 = 184550401;
	public const int Value09 = 184698084;
	public const int Value10 = 184566793;
	public const int Value11 = 184632544;
	public const int Value12 = 184599780;
	public const int Value13 = 184599788;
	public const int Value14 = 184567036;
	public const int Value15 = 184550403;
	/// <summary>
	/// Value16 is the largest member, yet it sits in the middle of the numbering, so the suffix
	/// says nothing about size.
	/// </summary>
	public const int Value16 = 184698092;
	public const int Value17 = 184567038;
	public const int Value18 = 184632552;
	public const int Value19 = 184550653;
	public const int Value20 = 184550404;
	public const int Value21 = 184550407;
	public const int Value22 = 184550402;
	public const int Value23 = 184567297;
}
