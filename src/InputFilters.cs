/*
 * Five independent option bits from one to sixteen, combinable with bitwise OR.
 */
using System;

[Flags]
internal enum InputFilters
{
	Option1 = 1,
	Option2 = 2,
	Option4 = 4,
	Option8 = 8,
	Option16 = 0x10
}
