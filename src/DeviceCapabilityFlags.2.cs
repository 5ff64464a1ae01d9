/*
 * Flag values where Feature (3) is Read | Write, Output (5) is Read | Input, AllBits covers the
 * low byte, and None and Default both equal zero.
 */
using System;
[Flags]
internal enum DeviceCapabilityFlags
{
	None = 0,
	Read = 1,
	Write = 2,
	Feature = 3,
	Input = 4,
	Output = 5,
	AllBits = 0xFF,
	Overlapped = 0x200,
	Shared = 0x400,
	Exclusive = 0x800,
	Buffered = 0x1000,
	Deferred = 0x2000,
	Async = 0x4000,
	Secure = 0x8000,
	Default = 0
}
