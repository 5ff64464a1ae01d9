/// <summary>
/// Groups thirty-one integer constants, the largest set in the document, with no state or
/// behaviour; they can be used wherever C# requires a compile-time constant, such as case labels
/// and default parameter values.
/// </summary>
internal class FlagSetG
{
	/// <summary>
	/// Lowest value in this group; all thirty other members are larger, and their order by name is
	/// unrelated to their order by value.
	/// </summary>
	public const int Flag01 = 117440512;
	public const int Flag02 = 117588485;
	public const int Flag03 = 117670403;
	public const int Flag04 = 117473793;
	public const int Flag05 = 117555716;
	public const int Flag06 = 117506562;
	public const int Flag07 = 117687528;
	public const int Flag08 = 117457928;
	public const int Flag09 = 117441537;
	public const int Flag10 = 117490924;
	public const int Flag11 = 117458174;
	public const int Flag12 = 117949672;
	public const int Flag13 = 117949668;
	public const int Flag14 = 117441789;
	public const int Flag15 = 117589228;
	public const int Flag16 = 117458172;
	public const int Flag17 = 117457927;
	public const int Flag18 = 117949676;
	public const int Flag19 = 117523688;
	public const int Flag20 = 117589220;
	public const int Flag21 = 117490916;
	public const int Flag22 = 117687520;
	public const int Flag23 = 117457925;
	public const int Flag24 = 117949664;
	public const int Flag25 = 117441538;
	public const int Flag26 = 117457924;
	public const int Flag27 = 117523680;
	public const int Flag28 = 117457929;
	public const int Flag29 = 117457926;
	public const int Flag30 = 117441539;
	public const int Flag31 = 117458433;
}
