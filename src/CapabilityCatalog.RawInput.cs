using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// The HID devices of the system as RawInputManager lists them: device interfaces of the HID class
/// (SetupAPI), HID devices built from them, their counts, and the sandbox check.
/// </summary>
internal static class CapabilityCatalog
{
    private const int DigcfPresent = 0x2;
    private const int DigcfDeviceInterface = 0x10;

    public struct DeviceEntry
    {
        /// <summary>
        /// The normalized device path, as raw input device names are compared against it.
        /// </summary>
        public string Path;
        public string DevicePath;
        public string InstanceId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InterfaceData
    {
        public int Size;
        public Guid InterfaceClassGuid;
        public int Flags;
        public IntPtr Reserved;
    }

    [DllImport("hid.dll")]
    private static extern void HidD_GetHidGuid(out Guid hidGuid);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref InterfaceData interfaceData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr deviceInfoSet, ref InterfaceData interfaceData, IntPtr detail, int detailSize, out int requiredSize, IntPtr deviceInfoData);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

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

    /// <summary>
    /// The present HID device interfaces. A device set that can't be opened gives an empty list.
    /// </summary>
    public static IList<DeviceEntry> GetDeviceList()
    {
        List<DeviceEntry> result = new List<DeviceEntry>();
        Guid hidGuid;
        HidD_GetHidGuid(out hidGuid);
        IntPtr deviceInfoSet = SetupDiGetClassDevsW(ref hidGuid, null, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
        if (deviceInfoSet.ToInt64() == -1)
        {
            return result;
        }
        try
        {
            InterfaceData interfaceData = new InterfaceData();
            interfaceData.Size = Marshal.SizeOf(typeof(InterfaceData));
            for (int i = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref hidGuid, i, ref interfaceData); i++)
            {
                string path = GetDevicePath(deviceInfoSet, ref interfaceData);
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }
                DeviceEntry entry = new DeviceEntry();
                entry.DevicePath = path;
                entry.Path = PathUtility.NormalizePath(path);
                entry.InstanceId = path;
                result.Add(entry);
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(deviceInfoSet);
        }
        return result;
    }

    public static IEnumerable<DeviceCapabilities2> GetDevices()
    {
        IList<DeviceEntry> entries = GetDeviceList();
        for (int i = 0; i < entries.Count; i++)
        {
            DeviceCapabilities2 device = CreateDevice(entries[i]);
            if (device != null)
            {
                yield return device;
            }
        }
    }

    /// <summary>
    /// The device of the first entry whose path equals the given path, or null.
    /// </summary>
    public static Device FindDevice(IList<DeviceEntry> devices, string path, StringComparison comparison)
    {
        if (devices == null)
        {
            return null;
        }
        for (int i = 0; i < devices.Count; i++)
        {
            if (string.Equals(devices[i].Path, path, comparison))
            {
                return CreateDevice(devices[i]);
            }
        }
        return null;
    }

    /// <summary>
    /// Any failure while querying the device gives null.
    /// </summary>
    public static DeviceCapabilities2 CreateDevice(DeviceEntry entry)
    {
        if (string.IsNullOrEmpty(entry.DevicePath))
        {
            return null;
        }
        try
        {
            return new DeviceCapabilities2(entry.DevicePath, entry.InstanceId, string.Empty, string.Empty, -1, -1, false, string.Empty);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static int GetDeviceCount()
    {
        return GetDeviceList().Count;
    }

    /// <summary>
    /// The count of connected Bluetooth devices, read with the search parameters in header.
    /// </summary>
    public static int GetDeviceCount(ref NativeInterop.NativeStateHeader header, Rewired.Utils.Classes.Data.NativeBuffer buffer)
    {
        return NativeJoystickApi.ReadState(ref header, buffer);
    }

    private static string GetDevicePath(IntPtr deviceInfoSet, ref InterfaceData interfaceData)
    {
        int requiredSize;
        SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);
        if (requiredSize <= 0)
        {
            return null;
        }
        IntPtr detail = Marshal.AllocHGlobal(requiredSize);
        try
        {
            // SP_DEVICE_INTERFACE_DETAIL_DATA_W: its size field, then the path.
            Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
            if (!SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, ref interfaceData, detail, requiredSize, out requiredSize, IntPtr.Zero))
            {
                return null;
            }
            return Marshal.PtrToStringUni(detail + 4);
        }
        finally
        {
            Marshal.FreeHGlobal(detail);
        }
    }
}
