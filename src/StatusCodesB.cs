/// <summary>
/// Holds thirty-one named int constants and nothing else; each is a compile-time constant, so a use
/// of one is fixed when the using code is compiled and cannot be altered at run time.
/// </summary>
internal class StatusCodesB
{
	/// <summary>
	/// CodeB01 is the lowest value here, and later names rise and fall freely: CodeB03 (117670403)
	/// is above CodeB04 (117473793). Code comparing codes must name the exact constant rather than
	/// rely on ranges by name.
	/// </summary>
	public const int CodeB01 = 117440512;

	public const int CodeB02 = 117588485;

	public const int CodeB03 = 117670403;

	public const int CodeB04 = 117473793;

	public const int CodeB05 = 117555716;

	public const int CodeB06 = 117506562;

	public const int CodeB07 = 117687528;

	public const int CodeB08 = 117457928;

	public const int CodeB09 = 117441537;

	public const int CodeB10 = 117490924;

	public const int CodeB11 = 117458174;

	public const int CodeB12 = 117949672;

	public const int CodeB13 = 117949668;

	public const int CodeB14 = 117441789;

	public const int CodeB15 = 117589228;

	public const int CodeB16 = 117458172;

	public const int CodeB17 = 117457927;

	public const int CodeB18 = 117949676;

	public const int CodeB19 = 117523688;

	public const int CodeB20 = 117589220;

	public const int CodeB21 = 117490916;

	public const int CodeB22 = 117687520;

	public const int CodeB23 = 117457925;

	public const int CodeB24 = 117949664;

	public const int CodeB25 = 117441538;

	public const int CodeB26 = 117457924;

	public const int CodeB27 = 117523680;

	public const int CodeB28 = 117457929;

	public const int CodeB29 = 117457926;

	public const int CodeB30 = 117441539;

	public const int CodeB31 = 117458433;
}
