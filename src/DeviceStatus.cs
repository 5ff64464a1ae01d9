/*
 * Bit flags for device status; each member is a distinct bit, so members combine.
 */
using System;

[Flags]
internal enum DeviceStatus
{
    Empty = 1,
    Stopped = 2,
    Paused = 4,
    ActuatorsOn = 16,
    ActuatorsOff = 32,
    PowerOn = 64,
    PowerOff = 128,
    SafetySwitchOn = 256,
    SafetySwitchOff = 512,
    UserSafetySwitchOn = 1024,
    UserSafetySwitchOff = 2048,
    /// <summary>
    /// DeviceLost is int.MinValue, the sign bit, so any status that includes it is negative.
    /// </summary>
    DeviceLost = -2147483648,
}
