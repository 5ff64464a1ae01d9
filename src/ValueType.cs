/*
 * Value type codes: Unknown at zero, then unsigned, signed and float 32-bit.
 */
using System;

internal enum ValueType : int {
	Unknown = 0,
	UInt32 = 1,
	SInt32 = 2,
	Float32 = 3,
}
