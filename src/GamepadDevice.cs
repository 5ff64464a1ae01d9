using System;

/// <summary>
/// A mouse in the raw input device list (device type 0).
/// </summary>
internal class GamepadDevice : InputDevice
{
    internal GamepadDevice(ref DeviceDetails rawDeviceInfo, string deviceName, IntPtr deviceHandle)
        : base(ref rawDeviceInfo, deviceName, deviceHandle)
    {
    }
}
