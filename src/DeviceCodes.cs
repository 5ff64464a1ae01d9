/// <summary>
/// Holds eighteen integer constants under numbered names. Each is a const, so its value is copied
/// into every caller at compile time, and a change reaches those callers only when they are
/// rebuilt. The suffixes do not sort the values: DeviceCode04 (536888572) is larger than
/// DeviceCode05 (536872189).
/// </summary>
internal class DeviceCodes {

	public const int DeviceCode01 = 536870912;

	public const int DeviceCode02 = 536904193;

	public const int DeviceCode03 = 536936962;

	public const int DeviceCode04 = 536888572;

	public const int DeviceCode05 = 536872189;

	public const int DeviceCode06 = 536921324;

	public const int DeviceCode07 = 536954088;

	public const int DeviceCode08 = 536888327;

	public const int DeviceCode09 = 536921316;

	public const int DeviceCode10 = 536871941;

	public const int DeviceCode11 = 536888574;

	public const int DeviceCode12 = 536888326;

	public const int DeviceCode13 = 536871939;

	public const int DeviceCode14 = 536954080;

	public const int DeviceCode15 = 536871938;

	public const int DeviceCode16 = 536871937;

	public const int DeviceCode17 = 536871940;

	public const int DeviceCode18 = 536888833;
}
