/*
 * Bit-flag enums whose zero values mean exclusive access and no capabilities.
 */
using System;

[Flags]
internal enum FileShareMode
{
    Exclusive = 0,
    ShareRead = 1,
    ShareWrite = 2
}

[Flags]
internal enum SpeechCapabilities : short
{
    VoiceSupported = 4,
    None = 0
}
