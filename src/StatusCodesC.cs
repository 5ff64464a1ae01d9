/// <summary>
/// Collects twenty-six named int constants with no other members; as consts, they are baked into
/// each caller at compile time, so editing a value needs a rebuild of every user.
/// </summary>
internal class StatusCodesC
{
	/// <summary>
	/// CodeC01 is the smallest value in this class; names do not follow value order, as CodeC11
	/// (168281324) is larger than CodeC12 (168281312).
	/// </summary>
	public const int CodeC01 = 167772160;

	public const int CodeC02 = 167903745;

	public const int CodeC03 = 167821827;

	public const int CodeC04 = 167838210;

	public const int CodeC05 = 167920868;

	public const int CodeC06 = 167789577;

	public const int CodeC07 = 167773186;

	public const int CodeC08 = 167773437;

	public const int CodeC09 = 167789578;

	public const int CodeC10 = 167855328;

	public const int CodeC11 = 168281324;

	public const int CodeC12 = 168281312;

	public const int CodeC13 = 167789575;

	public const int CodeC14 = 167789820;

	public const int CodeC15 = 168281316;

	public const int CodeC16 = 167773185;

	public const int CodeC17 = 167773189;

	public const int CodeC18 = 167855336;

	public const int CodeC19 = 167773188;

	public const int CodeC20 = 167920876;

	public const int CodeC21 = 167789574;

	public const int CodeC22 = 167773187;

	public const int CodeC23 = 167789576;

	public const int CodeC24 = 167789822;

	public const int CodeC25 = 168281320;

	public const int CodeC26 = 167790081;
}
