/*
 * Flag values for motion kinds, all kept in bits 0x100 through 0x700.
 */
using System;

[Flags]
internal enum MotionKind
{
	None = 0,

	/// <summary>
	/// 0x300 is Position plus Velocity, so Acceleration.HasFlag(Position) returns true.
	/// </summary>
	Acceleration = 0x300,

	Force = 0x400,

	Position = 0x100,

	Velocity = 0x200
}
