/// <summary>
/// Eighteen integer constants fill 486539264 to 486622440, a span no other set reaches. No two
/// members share a value, so a match identifies exactly one name.
/// </summary>
internal class QuaternaryCodeSet
{
	/// <summary>
	/// This is the lowest member; Code06, at 486622440, is the highest.
	/// </summary>
	public const int Code01 = 486539264;

	public const int Code02 = 486605314;

	public const int Code03 = 486572545;

	public const int Code04 = 486556926;

	public const int Code05 = 486540541;

	public const int Code06 = 486622440;

	public const int Code07 = 486556924;

	public const int Code08 = 486540290;

	public const int Code09 = 486540294;

	public const int Code10 = 486589676;

	public const int Code11 = 486556679;

	public const int Code12 = 486540291;

	public const int Code13 = 486540289;

	public const int Code14 = 486589668;

	public const int Code15 = 486622432;

	public const int Code16 = 486540293;

	public const int Code17 = 486540292;

	public const int Code18 = 486557185;
}
