/*
 * Declares mode and capability bit flags and a set of numeric status codes.
 */
using System;
using System.Runtime.InteropServices;

[Flags]
internal enum Modes : int {
	None = 0,
	/// <summary>
	/// Equals Primary | Secondary (256 | 512 = 768).
	/// </summary>
	Combined = 768,
	Exclusive = 1024,
	Primary = 256,
	Secondary = 512,
}

[Flags]
internal enum Capabilities : int {
	Bit0 = 1,
	Bit1 = 2,
	Bit2 = 4,
	Bit3 = 8,
	Bit8 = 256,
	Bit9 = 512,
	Bit10 = 1024,
	Bit11 = 2048,
	Bit12 = 4096,
	Bit13 = 8192,
	Bit14 = 16384,
	Bit15 = 32768,
	Bit16 = 65536,
	Bit17 = 131072,
	Bit18 = 262144,
}

/// <summary>
/// Each name spells its value in hex, e.g. 37120 is 0x9100.
/// </summary>
internal enum StatusCodes : int {
	Status9100 = 37120,
	Status9200 = 37376,
	Status9300 = 37632,
	StatusA000 = 40960,
	StatusA100 = 41216,
	StatusB000 = 45056,
	StatusB100 = 45312,
}
