/// <summary>
/// Thirty-one integer constants make up the largest set, from 117440512 to 117949676. No other set
/// overlaps that range. As consts they are usable in switch labels and are copied into callers when
/// they compile.
/// </summary>
internal class SeptenaryCodeSet
{
	public const int Code01 = 117440512;

	public const int Code02 = 117588485;

	public const int Code03 = 117670403;

	public const int Code04 = 117473793;

	public const int Code05 = 117555716;

	public const int Code06 = 117506562;

	public const int Code07 = 117687528;

	public const int Code08 = 117457928;

	public const int Code09 = 117441537;

	public const int Code10 = 117490924;

	public const int Code11 = 117458174;

	/// <summary>
	/// Code24, Code13, Code12 and Code18 sit four apart, from 117949664 to 117949676, far above the
	/// next highest member, Code07 at 117687528.
	/// </summary>
	public const int Code12 = 117949672;

	public const int Code13 = 117949668;

	public const int Code14 = 117441789;

	public const int Code15 = 117589228;

	public const int Code16 = 117458172;

	public const int Code17 = 117457927;

	public const int Code18 = 117949676;

	public const int Code19 = 117523688;

	public const int Code20 = 117589220;

	public const int Code21 = 117490916;

	public const int Code22 = 117687520;

	public const int Code23 = 117457925;

	public const int Code24 = 117949664;

	public const int Code25 = 117441538;

	public const int Code26 = 117457924;

	public const int Code27 = 117523680;

	public const int Code28 = 117457929;

	public const int Code29 = 117457926;

	public const int Code30 = 117441539;

	public const int Code31 = 117458433;
}
