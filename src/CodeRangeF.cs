/// <summary>
/// Holds named integer constants and no other state. Every value is at least Item01, which is 31
/// times 16777216, and below 536870912.
/// </summary>
internal class CodeRangeF
{
	public const int Item01 = 520093696;

	public const int Item02 = 520126977;

	public const int Item03 = 520159746;

	public const int Item04 = 520111113;

	public const int Item05 = 520094727;

	public const int Item06 = 520111112;

	public const int Item07 = 520094722;

	public const int Item08 = 520111356;

	public const int Item09 = 520144100;

	public const int Item10 = 520111116;

	public const int Item11 = 520094721;

	public const int Item12 = 520094726;

	public const int Item13 = 520111114;

	public const int Item14 = 520111358;

	public const int Item15 = 520144108;

	public const int Item16 = 520094723;

	public const int Item17 = 520111115;

	/// <summary>
	/// Item18, at 520176872, is the largest value here, 83176 above Item01.
	/// </summary>
	public const int Item18 = 520176872;

	public const int Item19 = 520094724;

	public const int Item20 = 520176864;

	public const int Item21 = 520094973;

	public const int Item22 = 520094725;

	public const int Item23 = 520111617;

	/// <summary>
	/// The constructor sets nothing, because there is no instance state to initialize.
	/// </summary>
	public CodeRangeF()
	{
	}
}
