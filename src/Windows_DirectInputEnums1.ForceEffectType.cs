using System;
using Rewired;

[Flags]
internal enum ForceEffectType
{
	/// <summary>
	/// The low byte holds a type number, not bits: Periodic (3) equals ConstantForce | RampForce.
	/// Mask with Hardware before comparing. Real flags start at 0x200.
	/// </summary>
	All = 0,
	ConstantForce = 1,
	RampForce = 2,
	Periodic = 3,
	Condition = 4,
	CustomForce = 5,
	Hardware = 0xFF,
	Attack = 0x200,
	Fade = 0x400,
	Saturation = 0x800,
	TwoCoefficients = 0x1000,
	TwoSaturations = 0x2000,
	DeadBand = 0x4000,
	StartDelay = 0x8000,
	None = 0
}
