/// <summary>
/// Groups twenty-five named int constants and has no other members; as const fields, their values
/// are copied into each compiled use site, so a changed value only reaches code that is rebuilt.
/// </summary>
internal class StatusCodesA
{
	/// <summary>
	/// CodeA01 holds the smallest value in this class, but the name numbering does not follow
	/// numeric order: CodeA05 (503366884) is larger than CodeA06 (503317508), so name order says
	/// nothing about value order.
	/// </summary>
	public const int CodeA01 = 503316480;

	public const int CodeA02 = 503349761;

	public const int CodeA03 = 503382530;

	public const int CodeA04 = 503415299;

	public const int CodeA05 = 503366884;

	public const int CodeA06 = 503317508;

	public const int CodeA07 = 503333899;

	public const int CodeA08 = 503399648;

	public const int CodeA09 = 503333896;

	public const int CodeA10 = 503333900;

	public const int CodeA11 = 503333901;

	public const int CodeA12 = 503317505;

	public const int CodeA13 = 503366892;

	public const int CodeA14 = 503399656;

	public const int CodeA15 = 503317506;

	public const int CodeA16 = 503333895;

	public const int CodeA17 = 503317507;

	public const int CodeA18 = 503334140;

	public const int CodeA19 = 503333898;

	public const int CodeA20 = 503333897;

	public const int CodeA21 = 503317510;

	public const int CodeA22 = 503317509;

	public const int CodeA23 = 503334142;

	public const int CodeA24 = 503317757;

	public const int CodeA25 = 503334401;
}
