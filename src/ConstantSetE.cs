/// <summary>
/// Provides twenty-three integer constants under one name. The class has no members beyond these,
/// so an instance of it would carry no data.
/// </summary>
internal class ConstantSetE
{
	/// <summary>
	/// Value01 is below every other value declared here.
	/// </summary>
	public const int Value01 = 520093696;
	public const int Value02 = 520126977;
	public const int Value03 = 520159746;
	public const int Value04 = 520111113;
	public const int Value05 = 520094727;
	public const int Value06 = 520111112;
	public const int Value07 = 520094722;
	public const int Value08 = 520111356;
	public const int Value09 = 520144100;
	public const int Value10 = 520111116;
	public const int Value11 = 520094721;
	public const int Value12 = 520094726;
	public const int Value13 = 520111114;
	public const int Value14 = 520111358;
	public const int Value15 = 520144108;
	public const int Value16 = 520094723;
	public const int Value17 = 520111115;
	/// <summary>
	/// Largest member; Value20 comes next below it, so their order by size does not follow their
	/// suffixes.
	/// </summary>
	public const int Value18 = 520176872;
	public const int Value19 = 520094724;
	public const int Value20 = 520176864;
	public const int Value21 = 520094973;
	public const int Value22 = 520094725;
	/// <summary>
	/// Last member by declaration, though not the largest. Adding a member after it does not shift
	/// any existing value, since each one is written out explicitly.
	/// </summary>
	public const int Value23 = 520111617;
}
