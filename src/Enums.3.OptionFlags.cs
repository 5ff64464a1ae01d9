using System;


[Flags]
internal enum OptionFlags : int
{
    Verbose = 1,
    Quiet = 2,
    Strict = 4,
}
