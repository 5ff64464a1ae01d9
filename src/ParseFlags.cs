/*
 * Parse option bits; None at zero requests neither optional behaviour.
 */
using System;

[Flags()]
internal enum ParseFlags : int {
	None = 0,
	IncludeNonStandard = 1,
	ModidyIfNeeded = 16,
}
