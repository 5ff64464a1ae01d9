/*
 * Bit flags for device capabilities, combined with bitwise OR.
 */
using System;

[Flags]
internal enum CapabilityFlags
{
	Cap1 = 1,
	Cap16 = 16,
	Cap32 = 32,
	/// <summary>
	/// Same bits as Cap16 and Cap32 together.
	/// </summary>
	Cap48 = 48,
	Cap256 = 256,
	Cap512 = 512,
	AltCap512 = 512,
	Cap1024 = 1024,
	Cap4096 = 4096,
	Cap8192 = 8192,
	None = 0
}
