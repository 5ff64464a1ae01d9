/// <summary>
/// HID usage page numbers and Generic Desktop usage IDs stored as 16-bit values. X through
/// HatSwitch run consecutively from 48 to 57.
/// </summary>
internal class HidUsages
{
	public const ushort GenericDesktopPage = 1;

	public const ushort ButtonPage = 9;

	public const ushort X = 48;

	public const ushort Y = 49;

	public const ushort Z = 50;

	public const ushort Rx = 51;

	public const ushort Ry = 52;

	public const ushort Rz = 53;

	public const ushort Slider = 54;

	public const ushort Dial = 55;

	public const ushort Wheel = 56;

	public const ushort HatSwitch = 57;

	/// <summary>
	/// No constant covers 58 to 63, so Vx starts a second consecutive run, 64 through Vno at 70.
	/// </summary>
	public const ushort Vx = 64;

	public const ushort Vy = 65;

	public const ushort Vz = 66;

	public const ushort Vbrx = 67;

	public const ushort Vbry = 68;

	public const ushort Vbrz = 69;

	public const ushort Vno = 70;
}
