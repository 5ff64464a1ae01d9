/*
 * Voice capability bits stored as a short; None is zero.
 */
using System;

[Flags]
internal enum VoiceCapabilityFlags : short
{
    VoiceSupported = 4,
    None = 0
}
