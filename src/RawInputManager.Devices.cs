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
    public static bool TryGetDeviceCount(ViewMode deviceType, out int count)
    {
        count = 0;
        try
        {
            RawDeviceEntry[] entries = RawInputNative.GetRawInputDeviceList();
            if (entries == null)
            {
                return false;
            }
            for (int i = 0; i < entries.Length; i++)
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
