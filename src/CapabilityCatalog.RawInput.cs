using System;

/// <summary>
/// The sandbox check of the HID device scan (CapabilityCatalog.cs), which RawInputManager calls and
/// no copy of the scan has.
/// </summary>
internal partial class CapabilityCatalog
{
    /// <summary>
    /// A sandbox hides device names: raw input lists devices, but none of them has a name.
    /// </summary>
    public static bool IsSandboxed()
    {
        int count = 0;
        RawInputNative.GetRawInputDeviceList(null, ref count, MarshalHelper.SizeOf<RawDeviceEntry>());
        if (count <= 0)
        {
            return false;
        }
        RawDeviceEntry[] entries = new RawDeviceEntry[count];
        int read = RawInputNative.GetRawInputDeviceList(entries, ref count, MarshalHelper.SizeOf<RawDeviceEntry>());
        for (int i = 0; i < read; i++)
        {
            int nameLength = 0;
            RawInputNative.GetRawInputDeviceInfo(entries[i].DeviceHandle, StatusCode.Warning2, IntPtr.Zero, ref nameLength);
            if (nameLength > 0)
            {
                return false;
            }
        }
        return read > 0;
    }
}
