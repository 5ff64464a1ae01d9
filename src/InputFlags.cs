/*
 * Declares bit flags stored in a 16-bit short, where only value 4 is named besides None.
 */
using System;
using UnityEngine;
using System.Security;

[Flags]
internal enum InputFlags : short
{
    VoiceSupported = 4,

    None = 0
}
