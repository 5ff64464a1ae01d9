using System;


[Flags]
internal enum MouseMoveFlags : int {
	/// <summary>
	/// MoveRelative is zero, so it is the absence of MoveAbsolute and can never be tested with
	/// HasFlag.
	/// </summary>
	MoveRelative = 0,
	MoveAbsolute = 1,
	VirtualDesktop = 2,
	AttributesChanged = 4,
	MoveNoCoalesce = 8
}
