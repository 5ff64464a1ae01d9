/*
 * Combinable one-bit options from 1 to 32; Option1 | Option3 gives 5.
 */
using System;

[FlagsAttribute()]
internal enum OptionFlags : int
{
    Option1 = 1,
    Option2 = 2,
    Option3 = 4,
    Option4 = 8,
    Option5 = 16,
    Option6 = 32,
}
