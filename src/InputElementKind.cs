/// <summary>
/// Element slots with gaps: axes step by four, while hat directions and triggers run consecutively.
/// </summary>
internal enum InputElementKind
{
	Unassigned = 0,
	FirstAxis = 4,
	SecondAxis = 8,
	ThirdAxis = 12,
	HatUp = 13,
	HatRight = 14,
	HatDown = 15,
	HatLeft = 16,
	TriggerLeft = 17,
	TriggerRight = 18,
	ReservedSlot = 19
}
