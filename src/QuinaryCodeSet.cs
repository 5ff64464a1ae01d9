/// <summary>
/// Twenty-three integer constants range from 520093696 to 520176872, apart from every other set's
/// values. Like the rest, they are consts that callers compile in, and they are fit for switch
/// cases because each one is distinct.
/// </summary>
internal class QuinaryCodeSet
{
	public const int Code01 = 520093696;

	public const int Code02 = 520126977;

	public const int Code03 = 520159746;

	/// <summary>
	/// Sorting by value reorders the names: Code05 (520094727) is below this one, and Code06
	/// (520111112) differs from it by exactly one.
	/// </summary>
	public const int Code04 = 520111113;

	public const int Code05 = 520094727;

	public const int Code06 = 520111112;

	public const int Code07 = 520094722;

	public const int Code08 = 520111356;

	public const int Code09 = 520144100;

	public const int Code10 = 520111116;

	public const int Code11 = 520094721;

	public const int Code12 = 520094726;

	public const int Code13 = 520111114;

	public const int Code14 = 520111358;

	public const int Code15 = 520144108;

	public const int Code16 = 520094723;

	public const int Code17 = 520111115;

	public const int Code18 = 520176872;

	public const int Code19 = 520094724;

	public const int Code20 = 520176864;

	public const int Code21 = 520094973;

	public const int Code22 = 520094725;

	public const int Code23 = 520111617;
}
