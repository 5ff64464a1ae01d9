/*
 * Read and Write are separate bits; OR-ing them gives three, meaning both.
 */
using System;

[Flags]
internal enum DeviceAccess
{
	None = 0,
	Read = 1,
	Write = 2
}
