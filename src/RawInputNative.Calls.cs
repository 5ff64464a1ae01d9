using System;

/// <summary>
/// The typed calls that the Raw Input facade makes over the raw user32 entry points.
/// </summary>
internal static partial class RawInputNative
{
    /// <summary>
    /// RID_INPUT: GetRawInputData returns the whole record, header and data.
    /// </summary>
    public const int RID_INPUT = 0x10000003;

    public static unsafe int GetRawInputDeviceList(RawDeviceEntry[] devices, ref int count, int entrySize)
    {
        int n = count;
        int result;
        fixed (RawDeviceEntry* list = devices)
        {
            result = GetRawInputDeviceList(list, &n, entrySize);
        }
        count = n;
        return result;
    }

    /// <summary>
    /// The present raw input devices: the count query, then the list. Null when the list can't be read.
    /// </summary>
    public static RawDeviceEntry[] GetRawInputDeviceList()
    {
        int total = 0;
        if (GetRawInputDeviceList(null, ref total, MarshalHelper.SizeOf<RawDeviceEntry>()) < 0)
        {
            return null;
        }
        RawDeviceEntry[] entries = new RawDeviceEntry[total];
        if (total == 0)
        {
            return entries;
        }
        int read = GetRawInputDeviceList(entries, ref total, MarshalHelper.SizeOf<RawDeviceEntry>());
        if (read < 0)
        {
            return null;
        }
        Array.Resize(ref entries, read);
        return entries;
    }

    public static unsafe int GetRawInputDeviceInfo(IntPtr device, StatusCode command, IntPtr data, ref int size)
    {
        int n = size;
        int result = GetRawInputDeviceInfoW((void*)device, (int)command, (void*)data, &n);
        size = n;
        return result;
    }

    public static unsafe bool RegisterRawInputDevices(HidReportEntry[] devices, int count, int entrySize)
    {
        fixed (HidReportEntry* list = devices)
        {
            return RegisterRawInputDevices(list, count, entrySize) .Value != 0;
        }
    }

    public static unsafe int GetRawInputData(IntPtr rawInput, int command, IntPtr data, ref int size, int headerSize)
    {
        int n = size;
        int result = GetRawInputData((void*)rawInput, command, (void*)data, &n, headerSize);
        size = n;
        return result;
    }
}
