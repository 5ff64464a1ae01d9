/// <summary>
/// Holds twenty-six integer constants under one class name. None is computed at run time, and the
/// class carries no per-instance data.
/// </summary>
internal class ConstantSetI
{
	/// <summary>
	/// Every other member of this class is greater than Value01.
	/// </summary>
	public const int Value01 = 167772160;
	public const int Value02 = 167903745;
	public const int Value03 = 167821827;
	public const int Value04 = 167838210;
	public const int Value05 = 167920868;
	public const int Value06 = 167789577;
	public const int Value07 = 167773186;
	public const int Value08 = 167773437;
	public const int Value09 = 167789578;
	public const int Value10 = 167855328;
	/// <summary>
	/// Largest value of the set. Value25, Value15 and Value12 follow it in descending order, a
	/// sequence that does not match their numbering.
	/// </summary>
	public const int Value11 = 168281324;
	public const int Value12 = 168281312;
	public const int Value13 = 167789575;
	public const int Value14 = 167789820;
	public const int Value15 = 168281316;
	public const int Value16 = 167773185;
	public const int Value17 = 167773189;
	public const int Value18 = 167855336;
	public const int Value19 = 167773188;
	public const int Value20 = 167920876;
	public const int Value21 = 167789574;
	public const int Value22 = 167773187;
	public const int Value23 = 167789576;
	public const int Value24 = 167789822;
	public const int Value25 = 168281320;
	public const int Value26 = 167790081;
}
