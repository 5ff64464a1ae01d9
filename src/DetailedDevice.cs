using System;

/// <summary>
/// A keyboard in the raw input device list (device type 1).
/// </summary>
internal class DetailedDevice : InputDevice
{
    internal DetailedDevice(ref DeviceDetails rawDeviceInfo, string deviceName, IntPtr deviceHandle)
        : base(ref rawDeviceInfo, deviceName, deviceHandle)
    {
    }
}
