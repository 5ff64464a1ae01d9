/*
 * Feature flags, each a single bit, meant to be combined with bitwise OR.
 */
using System;

[Flags]
internal enum FeatureFlags
{
	Feature1 = 1,
	Feature2 = 2,
	Feature4 = 4,
	Feature8 = 8,
	/// <summary>
	/// Values jump from 8 to 256, so bits 16 through 128 have no name.
	/// </summary>
	Feature256 = 256,
	Feature512 = 512,
	Feature1024 = 1024,
	Feature2048 = 2048,
	Feature4096 = 4096,
	Feature8192 = 8192,
	Feature16384 = 16384,
	Feature32768 = 32768,
	Feature65536 = 65536,
	Feature131072 = 131072,
	Feature262144 = 262144
}
