using System;
using System.Runtime.InteropServices;

/// <summary>
/// RAWINPUTDEVICELIST: one device of GetRawInputDeviceList.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RawDeviceEntry
{
    public IntPtr DeviceHandle;
    public ViewMode Type;
}
