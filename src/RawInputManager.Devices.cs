using System;

/// <summary>
/// The device counts that the keyboard and mouse sources read back from the Raw Input source.
/// </summary>
internal partial class RawInputManager
{
    /// <summary>
    /// Counts the raw input devices of the given type (mouse, keyboard or HID). Returns false when the
    /// device list can't be read, so the caller falls back to its own estimate.
    /// </summary>
    public static bool TryGetFrame(ViewMode deviceType, out int count)
    {
        count = 0;
        try
        {
            int total = 0;
            if (RawInputNative.GetRawInputDeviceList(null, ref total, MarshalHelper.SizeOf<RawDeviceEntry>()) < 0)
            {
                return false;
            }
            if (total == 0)
            {
                return true;
            }
            RawDeviceEntry[] entries = new RawDeviceEntry[total];
            int read = RawInputNative.GetRawInputDeviceList(entries, ref total, MarshalHelper.SizeOf<RawDeviceEntry>());
            if (read < 0)
            {
                return false;
            }
            for (int i = 0; i < read; i++)
            {
                if (entries[i].Type == deviceType)
                {
                    count++;
                }
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
