/// <summary>
/// MoveRelative is zero, so HasFlag(MoveRelative) is true for every value, and it is what remains
/// when no bit is set.
/// </summary>
[System.FlagsAttribute]
internal enum WindowChangeFlags : int
{
	MoveRelative = 0,

	MoveAbsolute = 1,

	VirtualDesktop = 2,

	AttributesChanged = 4,

	MoveNoCoalesce = 8
}
