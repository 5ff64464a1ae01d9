/*
 * Defines five single-bit options that combine bitwise, so combined values span 0 through 31.
 */
using System;

[Flags]
internal enum OptionFlags
{
	FirstOption = 1,
	SecondOption = 2,
	ThirdOption = 4,
	FourthOption = 8,
	FifthOption = 16
}
