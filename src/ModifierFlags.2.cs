/*
 * Modifier bits spread across bytes; they combine, and None means no modifier is set.
 */
using System;

[Flags]
internal enum ModifierFlags
{
	None = 0,
	Primary = 1,
	Secondary = 0x100,
	Tertiary = 0x10000,
	Quaternary = 0x20000,
	Quinary = 0x40000
}
