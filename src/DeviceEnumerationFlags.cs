/*
 * Bit flags for filtering device enumeration: AllDevices is zero, so it means no filter, and the
 * others combine with OR.
 */
using System;

[Flags]
internal enum DeviceEnumerationFlags
{
	AllDevices = 0,
	AttachedOnly = 1,
	ForceFeedback = 256,
	IncludeAliases = 65536,
	IncludePhantoms = 131072,
	IncludeHidden = 262144
}
