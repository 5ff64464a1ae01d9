/// <summary>
/// Twenty-eight integer constants, the largest of these constant groups, held in a class with no
/// fields or methods beyond them. Each is const, so it can serve in case labels and other places
/// needing a constant expression, and dependent assemblies keep the value they were compiled with
/// until rebuilt. The numeric suffixes reflect declaration order only; the values jump up and down,
/// so no ordering or range check over them holds.
/// </summary>
internal class RawInputCodes
{
	public const int RawInputCode01 = 83886080;

	public const int RawInputCode02 = 84234758;

	public const int RawInputCode03 = 84036100;

	public const int RawInputCode04 = 84120067;

	public const int RawInputCode05 = 83921409;

	public const int RawInputCode06 = 83954178;

	public const int RawInputCode07 = 84173317;

	public const int RawInputCode08 = 83905545;

	public const int RawInputCode09 = 83911686;

	public const int RawInputCode10 = 83903740;

	public const int RawInputCode11 = 83911690;

	public const int RawInputCode12 = 83889153;

	public const int RawInputCode13 = 83887357;

	public const int RawInputCode14 = 84395240;

	public const int RawInputCode15 = 84137184;

	public const int RawInputCode16 = 83889155;

	public const int RawInputCode17 = 83909636;

	public const int RawInputCode18 = 83907591;

	public const int RawInputCode19 = 84395232;

	public const int RawInputCode20 = 83889154;

	public const int RawInputCode21 = 83911685;

	public const int RawInputCode22 = 83903742;

	public const int RawInputCode23 = 83907592;

	public const int RawInputCode24 = 84395236;

	public const int RawInputCode25 = 84174048;

	public const int RawInputCode26 = 84137192;

	public const int RawInputCode27 = 84395244;

	public const int RawInputCode28 = 83904001;
}
