/*
 * Declares bit-flag enums, a device-kind enum and two structs with fixed, byte-packed sequential
 * layouts; it holds no behavior.
 */
using System;
using System.Runtime.InteropServices;

[Flags]
internal enum WriteOptions : int
{
	None = 0,
	WriteDirect = 1,
	IgnoreExpectedReportSize = 2,
}

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct InputReport
{
	public int Length;

	public PackedHeader Payload;
}

[Flags]
internal enum DeviceFlags : int
{
	Attached = 1,
	PolledDevice = 2,
	Emulated = 4,
	PolledDataFormat = 8,
	/// <summary>
	/// Values jump from 8 to 256, so bits 4 through 7 are left unassigned.
	/// </summary>
	ForceFeedback = 256,
	ForwardFeedbackAttack = 512,
	ForceFeedbackDate = 1024,
	Saturation = 2048,
	PositiveNegativeCoeeficients = 4096,
	PositiveNegativeSaturation = 8192,
	DeadBand = 16384,
	StartDelay = 32768,
	Alias = 65536,
	Phantom = 131072,
	Hidden = 262144,
}

/// <summary>
/// The first three fields take 8 bytes, and Handle adds 8 on 64-bit or 4 on 32-bit, so Size = 16
/// pads the 32-bit case from 12 to 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct InputState
{
	public short UsagePage;

	public short Usage;

	public int Value;

	public IntPtr Handle;
}

internal enum DeviceKind : int
{
	Mouse = 0,
	Keyboard = 1,
	HumanInputDevice = 2,
}
