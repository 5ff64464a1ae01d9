/// <summary>
/// Defines thirty integer constants and nothing else; each is substituted into its callers at
/// compile time, so an edited value takes effect only after the code that uses it is rebuilt.
/// </summary>
internal class FlagSetC
{
	/// <summary>
	/// Lowest value of the thirty; every other member exceeds it, and the numbering of the names
	/// does not follow the size of the values.
	/// </summary>
	public const int Flag01 = 654311424;
	public const int Flag02 = 654656002;
	public const int Flag03 = 654639617;
	public const int Flag04 = 654320645;
	public const int Flag05 = 654320643;
	public const int Flag06 = 654334986;
	public const int Flag07 = 654312450;
	public const int Flag08 = 654332952;
	public const int Flag09 = 654332949;
	public const int Flag10 = 654329086;
	public const int Flag11 = 654332946;
	public const int Flag12 = 654332943;
	public const int Flag13 = 654329084;
	public const int Flag14 = 654334985;
	public const int Flag15 = 654320644;
	public const int Flag16 = 654312449;
	public const int Flag17 = 654332951;
	public const int Flag18 = 654332948;
	public const int Flag19 = 654332945;
	public const int Flag20 = 654334984;
	public const int Flag21 = 654334987;
	public const int Flag22 = 654334990;
	public const int Flag23 = 654312701;
	public const int Flag24 = 654320647;
	public const int Flag25 = 654320646;
	public const int Flag26 = 654332950;
	public const int Flag27 = 654332947;
	public const int Flag28 = 654332944;
	public const int Flag29 = 654334988;
	public const int Flag30 = 654334989;
}
