/*
 * Bit options from 1 to 1024 with a zero None; they combine by OR, so OptionOne|OptionFour is 5.
 */
using System;

[Flags]
internal enum OptionFlags
{
	None = 0,
	OptionOne = 1,
	OptionTwo = 2,
	OptionFour = 4,
	OptionEight = 8,
	OptionSixteen = 16,
	OptionThirtyTwo = 32,
	/// <summary>
	/// Each Alt member shares its value with an Option member, so the two compare equal and
	/// ToString may show either name.
	/// </summary>
	AltOptionOne = 1,
	AltOptionTwo = 2,
	AltOptionFour = 4,
	AltOptionEight = 8,
	AltOptionSixteen = 16,
	AltOptionThirtyTwo = 32,
	OptionSixtyFour = 64,
	OptionOneTwentyEight = 128,
	OptionTwoFiftySix = 256,
	OptionFiveTwelve = 512,
	OptionTenTwentyFour = 1024
}
