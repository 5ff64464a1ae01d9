using System;

/// <summary>
/// The sandbox check of the HID device scan (CapabilityCatalog.cs), which RawInputManager calls.
/// </summary>
internal partial class CapabilityCatalog
{
    /// <summary>
    /// A sandbox hides device names: raw input lists devices, but none of them has a name.
    /// </summary>
    public static bool IsSandboxed()
    {
        RawDeviceEntry[] entries = RawInputNative.GetRawInputDeviceList();
        if (entries == null || entries.Length == 0)
        {
            return false;
        }
        for (int i = 0; i < entries.Length; i++)
        {
            int nameLength = 0;
            RawInputNative.GetRawInputDeviceInfo(entries[i].DeviceHandle, StatusCode.DeviceName, IntPtr.Zero, ref nameLength);
            if (nameLength > 0)
            {
                return false;
            }
        }
        return true;
    }
}
