/// <summary>
/// Declares twenty-six named int constants, internal to the assembly, with no methods or state.
/// Being const, their values are compiled into each caller, which must be rebuilt to pick up an
/// edit.
/// </summary>
internal class MemberRefTokens
{
	/// <summary>
	/// Smallest value here; all other entries exceed it, and names follow declaration position
	/// rather than numeric order.
	/// </summary>
	public const int MemberRefToken01 = 167772160;

	public const int MemberRefToken02 = 167903745;

	public const int MemberRefToken03 = 167821827;

	public const int MemberRefToken04 = 167838210;

	public const int MemberRefToken05 = 167920868;

	public const int MemberRefToken06 = 167789577;

	public const int MemberRefToken07 = 167773186;

	public const int MemberRefToken08 = 167773437;

	public const int MemberRefToken09 = 167789578;

	public const int MemberRefToken10 = 167855328;

	public const int MemberRefToken11 = 168281324;

	public const int MemberRefToken12 = 168281312;

	public const int MemberRefToken13 = 167789575;

	public const int MemberRefToken14 = 167789820;

	public const int MemberRefToken15 = 168281316;

	public const int MemberRefToken16 = 167773185;

	public const int MemberRefToken17 = 167773189;

	public const int MemberRefToken18 = 167855336;

	public const int MemberRefToken19 = 167773188;

	public const int MemberRefToken20 = 167920876;

	public const int MemberRefToken21 = 167789574;

	/// <summary>
	/// Sits one below Token19, so edits need a check against duplicates; every value in the set is
	/// currently unique.
	/// </summary>
	public const int MemberRefToken22 = 167773187;

	public const int MemberRefToken23 = 167789576;

	public const int MemberRefToken24 = 167789822;

	public const int MemberRefToken25 = 168281320;

	public const int MemberRefToken26 = 167790081;
}
