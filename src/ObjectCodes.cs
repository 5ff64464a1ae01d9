/// <summary>
/// Holds twenty-five integer constants under numbered names. Each is a const, so its value is
/// compiled directly into every caller, and a change takes effect only after those callers are
/// rebuilt. The suffixes do not sort the values: ObjectCode04 (302040300) is larger than
/// ObjectCode05 (301990913), so the name order tells nothing about the numeric order.
/// </summary>
internal class ObjectCodes {
	public const int ObjectCode01 = 301989888;

	public const int ObjectCode02 = 302023169;

	public const int ObjectCode03 = 302055938;

	public const int ObjectCode04 = 302040300;

	public const int ObjectCode05 = 301990913;

	public const int ObjectCode06 = 302073056;

	public const int ObjectCode07 = 302007309;

	public const int ObjectCode08 = 302007308;

	public const int ObjectCode09 = 302007550;

	public const int ObjectCode10 = 301990918;

	public const int ObjectCode11 = 302007305;

	public const int ObjectCode12 = 301990917;

	public const int ObjectCode13 = 302073064;

	public const int ObjectCode14 = 301990920;

	public const int ObjectCode15 = 302007548;

	public const int ObjectCode16 = 301990919;

	public const int ObjectCode17 = 301990915;

	public const int ObjectCode18 = 301990916;

	public const int ObjectCode19 = 302007306;

	public const int ObjectCode20 = 301990914;

	public const int ObjectCode21 = 302007307;

	public const int ObjectCode22 = 301991165;

	public const int ObjectCode23 = 302040292;

	public const int ObjectCode24 = 302007310;

	public const int ObjectCode25 = 302007809;
}
