/// <summary>
/// Twenty-eight integer constants span 150995969 to 151143660, with no overlap with the other sets
/// and no repeated value within this one. Because they are consts, any change needs callers rebuilt
/// before it takes effect.
/// </summary>
internal class SecondaryCodeSet
{
	/// <summary>
	/// In most of the other sets Code01 holds the smallest value, but here it does not; the minimum
	/// is Code23, at 150995969.
	/// </summary>
	public const int Code01 = 151142916;

	public const int Code02 = 151028225;

	public const int Code03 = 151093763;

	public const int Code04 = 151060994;

	public const int Code05 = 151110888;

	public const int Code06 = 151143660;

	public const int Code07 = 150995974;

	public const int Code08 = 150995973;

	public const int Code09 = 150995975;

	public const int Code10 = 151110880;

	public const int Code11 = 151078120;

	public const int Code12 = 151012361;

	public const int Code13 = 150995971;

	public const int Code14 = 151143652;

	public const int Code15 = 151012364;

	public const int Code16 = 151012604;

	public const int Code17 = 151012363;

	public const int Code18 = 150995970;

	public const int Code19 = 151045348;

	public const int Code20 = 151012362;

	public const int Code21 = 151078112;

	public const int Code22 = 150995972;

	public const int Code23 = 150995969;

	public const int Code24 = 151012606;

	public const int Code25 = 150996221;

	public const int Code26 = 151012360;

	public const int Code27 = 151045356;

	public const int Code28 = 151012865;
}
