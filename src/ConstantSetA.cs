/// <summary>
/// Holds thirty named integer constants and no instance state. Code reads them through the class
/// name, and each value is copied into the reading code at compile time, so a changed value takes
/// effect only after that code is rebuilt.
/// </summary>
internal class ConstantSetA
{
	/// <summary>
	/// Value01 is the smallest value in the set, and every other member lies above it. All members
	/// are positive and fit in int without a cast.
	/// </summary>
	public const int Value01 = 654311424;
	/// <summary>
	/// The suffix follows declaration order, not magnitude. Value02 is the largest value here, so
	/// code must not treat a higher suffix as a higher value.
	/// </summary>
	public const int Value02 = 654656002;
	public const int Value03 = 654639617;
	public const int Value04 = 654320645;
	public const int Value05 = 654320643;
	public const int Value06 = 654334986;
	public const int Value07 = 654312450;
	public const int Value08 = 654332952;
	public const int Value09 = 654332949;
	public const int Value10 = 654329086;
	public const int Value11 = 654332946;
	public const int Value12 = 654332943;
	public const int Value13 = 654329084;
	public const int Value14 = 654334985;
	public const int Value15 = 654320644;
	public const int Value16 = 654312449;
	public const int Value17 = 654332951;
	public const int Value18 = 654332948;
	public const int Value19 = 654332945;
	public const int Value20 = 654334984;
	public const int Value21 = 654334987;
	public const int Value22 = 654334990;
	public const int Value23 = 654312701;
	public const int Value24 = 654320647;
	public const int Value25 = 654320646;
	public const int Value26 = 654332950;
	public const int Value27 = 654332947;
	public const int Value28 = 654332944;
	public const int Value29 = 654334988;
	public const int Value30 = 654334989;
}
