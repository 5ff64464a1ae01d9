/*
 * Voice capability flags stored in a 16-bit short, where VoiceSupported is the bit with value 4.
 */
using System;

[Flags]
internal enum VoiceCapabilities : short
{
	VoiceSupported = 4,
	None = 0
}
