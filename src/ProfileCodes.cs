/// <summary>
/// Sixteen integer constants kept together in a stateless class. Because each is const, every use
/// is replaced by its literal value at compile time, so other assemblies see a change only after a
/// rebuild. The numbered names do not sort the values.
/// </summary>
internal class ProfileCodes
{
	public const int ProfileCode01 = 620756992;

	public const int ProfileCode02 = 620937733;

	public const int ProfileCode03 = 620855811;

	public const int ProfileCode04 = 620970500;

	public const int ProfileCode05 = 620823042;

	public const int ProfileCode06 = 620790273;

	public const int ProfileCode07 = 620904966;

	public const int ProfileCode08 = 620774652;

	public const int ProfileCode09 = 620758020;

	public const int ProfileCode10 = 620758269;

	public const int ProfileCode11 = 620758018;

	public const int ProfileCode12 = 620774405;

	public const int ProfileCode13 = 620758019;

	public const int ProfileCode14 = 620774654;

	public const int ProfileCode15 = 620758017;

	public const int ProfileCode16 = 620774913;
}
