/// <summary>
/// Byte-sized slot choice: One to Four are 0 to 3, and Any is 255.
/// </summary>
internal enum SlotSelector : byte
{
	Any = byte.MaxValue,

	One = 0,

	Two = 1,

	Three = 2,

	Four = 3
}
