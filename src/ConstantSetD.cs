/// <summary>
/// Lists eighteen named integer constants. Nothing here computes, so each value reaches its users
/// unchanged, inlined wherever it is referenced.
/// </summary>
internal class ConstantSetD
{
	/// <summary>
	/// Lowest value of the set, below every other member.
	/// </summary>
	public const int Value01 = 486539264;
	public const int Value02 = 486605314;
	public const int Value03 = 486572545;
	public const int Value04 = 486556926;
	public const int Value05 = 486540541;
	/// <summary>
	/// Value06 is the largest of the eighteen, just above Value15.
	/// </summary>
	public const int Value06 = 486622440;
	public const int Value07 = 486556924;
	public const int Value08 = 486540290;
	public const int Value09 = 486540294;
	public const int Value10 = 486589676;
	public const int Value11 = 486556679;
	public const int Value12 = 486540291;
	public const int Value13 = 486540289;
	public const int Value14 = 486589668;
	public const int Value15 = 486622432;
	public const int Value16 = 486540293;
	public const int Value17 = 486540292;
	public const int Value18 = 486557185;
}
