/// <summary>
/// Holds named integer constants and no other state. Each value is above Item01 and below Item01
/// plus 16777216, and the Item numbers do not follow value order.
/// </summary>
internal class CodeRangeD
{
	public const int Item01 = 486539264;

	public const int Item02 = 486605314;

	public const int Item03 = 486572545;

	public const int Item04 = 486556926;

	public const int Item05 = 486540541;

	public const int Item06 = 486622440;

	public const int Item07 = 486556924;

	public const int Item08 = 486540290;

	public const int Item09 = 486540294;

	public const int Item10 = 486589676;

	public const int Item11 = 486556679;

	public const int Item12 = 486540291;

	public const int Item13 = 486540289;

	public const int Item14 = 486589668;

	public const int Item15 = 486622432;

	public const int Item16 = 486540293;

	public const int Item17 = 486540292;

	public const int Item18 = 486557185;

	/// <summary>
	/// Instances hold nothing, because the constants are read through the type.
	/// </summary>
	public CodeRangeD()
	{
	}
}
