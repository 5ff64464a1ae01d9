/*
 * Persist option bits that combine freely; Default at zero sets none.
 */
using System;

[Flags()]
internal enum PersistOptions : int {
	Default = 0,
	Overwrite = 1,
	OnlyCurrent = 2,
	DangerouslyCommitMerelyToDiskCache = 4,
	Consolidate = 8,
}
