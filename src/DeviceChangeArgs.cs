/*
 * Declares bit flags that may be combined with bitwise OR, where None is zero.
 */
using System;
using UnityEngine;
using System.Security;

[Flags]
internal enum DeviceChangeArgs : int
{
    Remove = 1,

    Exclude = 16,

    PageOnly = 32,

    /// <summary>
    /// Equals Exclude plus PageOnly (16 | 32), so setting it sets both bits.
    /// </summary>
    NoLegacy = 48,

    InputSink = 256,

    CaptureMouse = 512,

    NoHotKeys = 512,

    AppKeys = 1024,

    ExclusiveInputSink = 4096,

    DeviceNotify = 8192,

    None = 0
}
