/*
 * Four single-bit levels plus zero Empty, so Low|High gives 5.
 */
using System;

[Flags]
internal enum LevelFlags
{
	Empty = 0,
	Low = 1,
	Medium = 2,
	High = 4,
	Maximum = 8
}
