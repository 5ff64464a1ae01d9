/// <summary>
/// Holds twenty-six integer constants under numbered names, two of them declared on one line. As
/// const fields, their values are copied into calling code at compile time, so changing one means
/// rebuilding every assembly that uses it. The suffix order does not follow the value order:
/// ResultCode03 (688095748) is larger than ResultCode04 (687899137).
/// </summary>
internal class ResultCodes {
	public const int ResultCode01 = 687865856; 	public const int ResultCode02 = 687931906;

	public const int ResultCode03 = 688095748;

	public const int ResultCode04 = 687899137;

	public const int ResultCode05 = 687997443;

	public const int ResultCode06 = 688112864;

	public const int ResultCode07 = 687866885;

	public const int ResultCode08 = 687949024;

	public const int ResultCode09 = 687866886;

	public const int ResultCode10 = 687866884;

	public const int ResultCode11 = 687867133;

	public const int ResultCode12 = 687883516;

	public const int ResultCode13 = 687883271;

	public const int ResultCode14 = 688014572;

	public const int ResultCode15 = 687866883;

	public const int ResultCode16 = 687916268;

	public const int ResultCode17 = 687883272;

	public const int ResultCode18 = 687916260;

	public const int ResultCode19 = 688112872;

	public const int ResultCode20 = 687866882;

	public const int ResultCode21 = 687866881;

	public const int ResultCode22 = 687883518;

	public const int ResultCode23 = 687883273;

	public const int ResultCode24 = 687949032;

	public const int ResultCode25 = 688014564;

	public const int ResultCode26 = 687883777;
}
