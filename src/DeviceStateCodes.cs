/// <summary>
/// Twenty-three integer constants grouped under one non-static class that holds no state, so they
/// are reached through the class name rather than an instance. Each is const, so callers in other
/// assemblies carry a copy of the value fixed when they were compiled. The suffix numbers follow
/// declaration order only; the values themselves are neither ascending nor evenly spaced.
/// </summary>
internal class DeviceStateCodes
{
	public const int DeviceStateCode01 = 67108864;

	public const int DeviceStateCode02 = 67176962;

	public const int DeviceStateCode03 = 67398148;

	public const int DeviceStateCode04 = 67459590;

	public const int DeviceStateCode05 = 67342851;

	public const int DeviceStateCode06 = 67144193;

	public const int DeviceStateCode07 = 67260933;

	public const int DeviceStateCode08 = 67359976;

	public const int DeviceStateCode09 = 67359968;

	public const int DeviceStateCode10 = 67398880;

	public const int DeviceStateCode11 = 67120131;

	public const int DeviceStateCode12 = 67118081;

	public const int DeviceStateCode13 = 67118082;

	public const int DeviceStateCode14 = 67134469;

	public const int DeviceStateCode15 = 67618020;

	public const int DeviceStateCode16 = 67618028;

	public const int DeviceStateCode17 = 67126524;

	public const int DeviceStateCode18 = 67618016;

	public const int DeviceStateCode19 = 67110141;

	public const int DeviceStateCode20 = 67618024;

	public const int DeviceStateCode21 = 67126526;

	public const int DeviceStateCode22 = 67134468;

	public const int DeviceStateCode23 = 67126785;
}
