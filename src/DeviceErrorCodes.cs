/// <summary>
/// Twenty named integer constants with no behavior of their own. Being const, each value is a
/// compile-time constant usable in case labels and attribute arguments, and referencing assemblies
/// embed the value itself, so an edit here reaches them only after they are rebuilt. The numbered
/// names follow declaration order, which is not the order of the values.
/// </summary>
internal class DeviceErrorCodes
{
	public const int DeviceErrorCode01 = 419430400;

	public const int DeviceErrorCode02 = 419463681;

	public const int DeviceErrorCode03 = 419496450;

	public const int DeviceErrorCode04 = 419431426;

	public const int DeviceErrorCode05 = 419431429;

	public const int DeviceErrorCode06 = 419480804;

	public const int DeviceErrorCode07 = 419447816;

	public const int DeviceErrorCode08 = 419513568;

	public const int DeviceErrorCode09 = 419447815;

	public const int DeviceErrorCode10 = 419431677;

	public const int DeviceErrorCode11 = 419431428;

	public const int DeviceErrorCode12 = 419513576;

	public const int DeviceErrorCode13 = 419431425;

	public const int DeviceErrorCode14 = 419447814;

	public const int DeviceErrorCode15 = 419447817;

	public const int DeviceErrorCode16 = 419480812;

	public const int DeviceErrorCode17 = 419448060;

	public const int DeviceErrorCode18 = 419448062;

	public const int DeviceErrorCode19 = 419431427;

	public const int DeviceErrorCode20 = 419448321;
}
