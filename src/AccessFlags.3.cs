/*
 * Access rights as combinable bits; None is zero and means no rights are set.
 */
using System;

[Flags]
internal enum AccessFlags {
	Read = 1,
	Write = 2,
	Execute = 4,
	Delete = 8,
	None = 0,
}
