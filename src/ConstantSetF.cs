/// <summary>
/// Declares twenty-five integer constants whose values are fixed at compile time. The class holds
/// no other state, and callers name a member through the class rather than through an instance.
/// </summary>
internal class ConstantSetF
{
	/// <summary>
	/// Smallest value in the set; all twenty-four others are greater.
	/// </summary>
	public const int Value01 = 503316480;
	public const int Value02 = 503349761;
	public const int Value03 = 503382530;
	/// <summary>
	/// Value04 is the largest member here, even though twenty-one members are declared after it.
	/// </summary>
	public const int Value04 = 503415299;
	public const int Value05 = 503366884;
	public const int Value06 = 503317508;
	public const int Value07 = 503333899;
	public const int Value08 = 503399648;
	public const int Value09 = 503333896;
	public const int Value10 = 503333900;
	public const int Value11 = 503333901;
	public const int Value12 = 503317505;
	public const int Value13 = 503366892;
	public const int Value14 = 503399656;
	public const int Value15 = 503317506;
	public const int Value16 = 503333895;
	public const int Value17 = 503317507;
	public const int Value18 = 503334140;
	public const int Value19 = 503333898;
	public const int Value20 = 503333897;
	public const int Value21 = 503317510;
	public const int Value22 = 503317509;
	public const int Value23 = 503334142;
	public const int Value24 = 503317757;
	/// <summary>
	/// Each value is written out explicitly rather than derived from the one before, so reordering
	/// these lines changes no value.
	/// </summary>
	public const int Value25 = 503334401;
}
