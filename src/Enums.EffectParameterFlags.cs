using System;


[Flags]
internal enum EffectParameterFlags : int {
	None = 0,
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
	/// AllExceptDelay is the nine low flags, 511; All adds StartDelay for 1023.
	/// </summary>
	AllExceptDelay = 511,
	All = 1023,
	Start = 536870912,
	NoRestart = 1073741824,
	/// <summary>
	/// NoDownload is the sign bit, so this value is negative and signed shifts or comparisons will
	/// misread it.
	/// </summary>
	NoDownload = -2147483648
}
