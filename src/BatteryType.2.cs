/// <summary>
/// Battery state stored in one byte; Unknown is 255, the largest byte value.
/// </summary>
internal enum BatteryType : byte
{
	Disconnected = 0,

	Wired = 1,

	Alkaline = 2,

	Nimh = 3,

	Unknown = byte.MaxValue
}
