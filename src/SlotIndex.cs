/// <summary>
/// Four slot positions, numbered zero through three by declaration order.
/// </summary>
internal enum SlotIndex
{
	Slot0,
	Slot1,
	Slot2,
	Slot3
}
