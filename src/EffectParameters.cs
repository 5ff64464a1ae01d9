/*
 * Effect parameter flags; each named parameter below StartDelay owns one bit.
 */
using System;

[Flags()]
internal enum EffectParameters : int {
	Duration = 1,
	SamplePeriod = 2,
	Gain = 4,
	TriggerButton = 8,
	TriggerRepeatInterval = 16,
	Axes = 32,
	Direction = 64,
	Envelope = 128,
	TypeSpecificParameters = 256,
	StartDelay = 512,
	/// <summary>
	/// 511 ORs bits 1 through 256; 1023 adds 512.
	/// </summary>
	AllExceptDelay = 511,
	All = 1023,
	Start = 536870912,
	NoRestart = 1073741824,
	NoDownload = -2147483648,
	None = 0,
}
