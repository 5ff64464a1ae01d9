/// <summary>
/// Holds int constants with no behaviour. Being const, each is implicitly static, is read as
/// SevenCodes.SevenCode01, and is copied into the using code at compile time, so a changed value
/// reaches only code that is rebuilt.
/// </summary>
internal class SevenCodes
{
	/// <summary>
	/// This is the smallest value in the class, and every other SevenCode is larger. The suffix
	/// numbers don't follow numeric order: SevenCode03 (117670403) exceeds SevenCode04 (117473793),
	/// so callers must not assume the values are sorted.
	/// </summary>
	public const int SevenCode01 = 117440512;
	public const int SevenCode02 = 117588485;
	public const int SevenCode03 = 117670403;
	public const int SevenCode04 = 117473793;
	public const int SevenCode05 = 117555716;
	public const int SevenCode06 = 117506562;
	public const int SevenCode07 = 117687528;
	public const int SevenCode08 = 117457928;
	public const int SevenCode09 = 117441537;
	public const int SevenCode10 = 117490924;
	public const int SevenCode11 = 117458174;
	public const int SevenCode12 = 117949672;
	public const int SevenCode13 = 117949668;
	public const int SevenCode14 = 117441789;
	public const int SevenCode15 = 117589228;
	public const int SevenCode16 = 117458172;
	public const int SevenCode17 = 117457927;
	public const int SevenCode18 = 117949676;
	public const int SevenCode19 = 117523688;
	public const int SevenCode20 = 117589220;
	public const int SevenCode21 = 117490916;
	public const int SevenCode22 = 117687520;
	public const int SevenCode23 = 117457925;
	public const int SevenCode24 = 117949664;
	public const int SevenCode25 = 117441538;
	public const int SevenCode26 = 117457924;
	public const int SevenCode27 = 117523680;
	public const int SevenCode28 = 117457929;
	public const int SevenCode29 = 117457926;
	public const int SevenCode30 = 117441539;
	public const int SevenCode31 = 117458433;
}

/// <summary>
/// Follows the same pattern as SevenCodes: compile-time int constants with no behaviour, accessed
/// through the class name.
/// </summary>
internal class TenCodes
{
	/// <summary>
	/// This is the smallest value in the group. The others are larger but not in suffix order; for
	/// example, TenCode11 (168281324) sits above TenCode12 (168281312).
	/// </summary>
	public const int TenCode01 = 167772160;
	public const int TenCode02 = 167903745;
	public const int TenCode03 = 167821827;
	public const int TenCode04 = 167838210;
	public const int TenCode05 = 167920868;
	public const int TenCode06 = 167789577;
	public const int TenCode07 = 167773186;
	public const int TenCode08 = 167773437;
	public const int TenCode09 = 167789578;
	public const int TenCode10 = 167855328;
	public const int TenCode11 = 168281324;
	public const int TenCode12 = 168281312;
	public const int TenCode13 = 167789575;
	public const int TenCode14 = 167789820;
	public const int TenCode15 = 168281316;
	public const int TenCode16 = 167773185;
	public const int TenCode17 = 167773189;
	public const int TenCode18 = 167855336;
	public const int TenCode19 = 167773188;
	public const int TenCode20 = 167920876;
	public const int TenCode21 = 167789574;
	public const int TenCode22 = 167773187;
	public const int TenCode23 = 167789576;
	public const int TenCode24 = 167789822;
	public const int TenCode25 = 168281320;
	public const int TenCode26 = 167790081;
}

/// <summary>
/// Same pattern again, with eighteen constants.
/// </summary>
internal class TwelveCodes
{
	/// <summary>
	/// This is the smallest value here, and every other TwelveCode is larger.
	/// </summary>
	public const int TwelveCode01 = 201326592;
	public const int TwelveCode02 = 201359873;
	public const int TwelveCode03 = 201392642;
	public const int TwelveCode04 = 201344006;
	public const int TwelveCode05 = 201377004;
	public const int TwelveCode06 = 201344008;
	public const int TwelveCode07 = 201344254;
	public const int TwelveCode08 = 201376996;
	public const int TwelveCode09 = 201344252;
	public const int TwelveCode10 = 201327617;
	public const int TwelveCode11 = 201327620;
	public const int TwelveCode12 = 201409768;
	public const int TwelveCode13 = 201327619;
	public const int TwelveCode14 = 201409760;
	public const int TwelveCode15 = 201327869;
	public const int TwelveCode16 = 201344007;
	/// <summary>
	/// Declared internal rather than public. Inside an internal class this gives the same reach, so
	/// it can be used anywhere the other members can.
	/// </summary>
	internal const int TwelveCode17 = 201327618;
	public const int TwelveCode18 = 201327621;
}
