/*
 * Combinable commit option bits; Default is zero, meaning no option is set.
 */
using System;

[Flags]
internal enum CommitFlags
{
    Default = 0,
    Overwrite = 1,
    OnlyCurrent = 2,
    DangerouslyCommitMerelyToDiskCache = 4,
    Consolidate = 8, // 0x00000008
}
