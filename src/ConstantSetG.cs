/// <summary>
/// Holds thirty-one integer constants, the most of any of these sets. Each is a compile-time int,
/// so a member used in a switch must not share its value with another label in the same switch.
/// </summary>
internal class ConstantSetG
{
	/// <summary>
	/// Lowest value of the thirty-one; every other member is above it.
	/// </summary>
	public const int Value01 = 117440512;
	public const int Value02 = 117588485;
	public const int Value03 = 117670403;
	public const int Value04 = 117473793;
	public const int Value05 = 117555716;
	public const int Value06 = 117506562;
	public const int Value07 = 117687528;
	public const int Value08 = 117457928;
	public const int Value09 = 117441537;
	public const int Value10 = 117490924;
	public const int Value11 = 117458174;
	public const int Value12 = 117949672;
	public const int Value13 = 117949668;
	public const int Value14 = 117441789;
	public const int Value15 = 117589228;
	public const int Value16 = 117458172;
	public const int Value17 = 117457927;
	/// <summary>
	/// Largest member. Value12, Value13 and Value24 lie just below it, so these four sit close
	/// together in value though not in numbering.
	/// </summary>
	public const int Value18 = 117949676;
	public const int Value19 = 117523688;
	public const int Value20 = 117589220;
	public const int Value21 = 117490916;
	public const int Value22 = 117687520;
	public const int Value23 = 117457925;
	public const int Value24 = 117949664;
	public const int Value25 = 117441538;
	public const int Value26 = 117457924;
	public const int Value27 = 117523680;
	public const int Value28 = 117457929;
	public const int Value29 = 117457926;
	public const int Value30 = 117441539;
	/// <summary>
	/// Last declared member, not the largest. The suffix only counts declaration order.
	/// </summary>
	public const int Value31 = 117458433;
}
