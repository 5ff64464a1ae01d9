/*
 * Values 1 through 5 are plain type codes rather than bits, while 512 upward are single flag bits.
 */
using System;

[Flags()]
internal enum ForceEffectType : int {
	All = 0,
	ConstantForce = 1,
	RampForce = 2,
	Periodic = 3,
	Condition = 4,
	CustomForce = 5,
	Hardware = 255,
	Attack = 512,
	Fade = 1024,
	Saturation = 2048,
	TwoCoefficients = 4096,
	TwoSaturations = 8192,
	DeadBand = 16384,
	StartDelay = 32768,
	None = 0,
}
