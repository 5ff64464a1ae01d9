using System;
using System.Runtime.InteropServices;

/// <summary>
/// The HID wrapper of hid.dll, SetupAPI and the kernel32 file calls: HID caps, preparsed data,
/// report parsing (HidP_*), device strings and output reports.
/// </summary>
internal static class HidCapsSource
{
    public const int HidpStatusSuccess = 0x110000;

    [DllImport("hid.dll", EntryPoint = "HidD_GetPreparsedData", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool GetPreparsedData(IntPtr hidDeviceObject, ref IntPtr preparsedData);

    [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool FreePreparsedData(IntPtr preparsedData);

    [DllImport("hid.dll", EntryPoint = "HidP_GetUsages")]
    public static extern int GetUsages(int reportType, ushort usagePage, ushort linkCollection, IntPtr usageList, ref uint usageLength, IntPtr preparsedData, IntPtr report, uint reportLength);

    [DllImport("hid.dll", EntryPoint = "HidP_GetUsageValueArray")]
    public static extern int GetUsageValueArray(int reportType, ushort usagePage, ushort linkCollection, ushort usage, IntPtr usageValue, ushort usageValueByteLength, IntPtr preparsedData, IntPtr report, uint reportLength);

    [DllImport("hid.dll", EntryPoint = "HidP_MaxDataListLength")]
    public static extern int MaxDataListLength(int reportType, IntPtr preparsedData);

    [DllImport("hid.dll", EntryPoint = "HidP_GetData")]
    public static extern int GetData(int reportType, IntPtr dataList, ref uint dataLength, IntPtr preparsedData, IntPtr report, uint reportLength);

    [DllImport("hid.dll", EntryPoint = "HidP_GetCaps")]
    public static extern int GetCaps(IntPtr preparsedData, out HidCaps capabilities);

    [DllImport("hid.dll", EntryPoint = "HidP_GetValueCaps")]
    public static extern int GetValueCaps(int reportType, [In, Out] ValueCaps[] valueCaps, ref ushort valueCapsLength, IntPtr preparsedData);

    [DllImport("hid.dll", EntryPoint = "HidP_GetButtonCaps")]
    public static extern int GetButtonCaps(int reportType, [In, Out] HidButtonCaps[] buttonCaps, ref ushort buttonCapsLength, IntPtr preparsedData);

    [DllImport("hid.dll", EntryPoint = "HidD_GetAttributes")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool GetAttributes(IntPtr hidDeviceObject, ref HidAttributes attributes);

    [DllImport("hid.dll", EntryPoint = "HidD_GetFeature")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool GetFeature(IntPtr hidDeviceObject, byte[] reportBuffer, int reportBufferLength);

    [DllImport("hid.dll", EntryPoint = "HidD_SetOutputReport")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SetOutputReport(IntPtr hidDeviceObject, byte[] reportBuffer, int reportBufferLength);

    [DllImport("hid.dll", EntryPoint = "HidD_GetManufacturerString")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool GetManufacturerString(IntPtr hidDeviceObject, IntPtr buffer, int bufferLength);

    [DllImport("hid.dll", EntryPoint = "HidD_GetProductString")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool GetProductString(IntPtr hidDeviceObject, IntPtr buffer, int bufferLength);

    [DllImport("hid.dll", EntryPoint = "HidD_GetSerialNumberString")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool GetSerialNumberString(IntPtr hidDeviceObject, IntPtr buffer, int bufferLength);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReadFile(IntPtr file, byte[] buffer, uint numberOfBytesToRead, out uint numberOfBytesRead, IntPtr overlapped);

    // SETUPAPI AND CONFIGURATION MANAGER (device enumeration)

    /// <summary>Size of the instance id buffer in bytes (MAX_DEVICE_ID_LEN wide characters).</summary>
    public const int InstanceIdBufferSize = MaxDeviceIdLength * 2;
    /// <summary>MAX_DEVICE_ID_LEN, in characters.</summary>
    public const int MaxDeviceIdLength = 200;

    /// <summary>GUID_DEVINTERFACE_USB_HUB</summary>
    public static readonly Guid UsbHubInterfaceGuid = new Guid("f18a0e88-c30c-11d0-8815-00a0c906bed8");
    /// <summary>GUID_DEVCLASS_BLUETOOTH</summary>
    public static readonly Guid BluetoothClassGuid = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");
    /// <summary>DEVPKEY_Device_BusReportedDeviceDesc</summary>
    public static DevPropKey BusReportedDeviceDescKey = new DevPropKey(new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), 4);

    [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
    public static extern void GetHidGuid(ref Guid hidGuid);

    [DllImport("hid.dll", EntryPoint = "HidD_GetInputReport")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool GetInputReport(IntPtr hidDeviceObject, IntPtr reportBuffer, int reportBufferLength);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetClassDevs(ref Guid classGuid, string enumerator, int parent, int flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref DeviceInfoData deviceInfoData);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDeviceInterfaces(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref InterfaceData deviceInterfaceData);

    /// <summary>SetupDiGetDeviceInterfaceDetailW, size query</summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref InterfaceData deviceInterfaceData, IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, ref int requiredSize, IntPtr deviceInfoData);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref InterfaceData deviceInterfaceData, ref PropertyBuffer deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, ref int requiredSize, IntPtr deviceInfoData);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDeviceInstanceId(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, IntPtr deviceInstanceId, uint deviceInstanceIdSize, out uint requiredSize);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDeviceRegistryProperty(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, int property, ref int propertyRegDataType, IntPtr propertyBuffer, int propertyBufferSize, ref int requiredSize);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDevicePropertyW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDeviceProperty(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, ref DevPropKey propertyKey, ref ulong propertyType, IntPtr propertyBuffer, int propertyBufferSize, ref int requiredSize, int flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("setupapi.dll", EntryPoint = "CM_Get_Parent")]
    public static extern int GetParent(out uint parentDevInst, uint devInst, int flags);

    [DllImport("setupapi.dll", EntryPoint = "CM_Get_Child")]
    public static extern int GetChild(out uint childDevInst, uint devInst, int flags);

    [DllImport("setupapi.dll", EntryPoint = "CM_Get_Sibling")]
    public static extern int GetSibling(out uint siblingDevInst, uint devInst, int flags);

    [DllImport("setupapi.dll", EntryPoint = "CM_Get_Device_ID_Size")]
    public static extern int GetDeviceIdSize(out uint length, uint devInst, int flags);

    [DllImport("setupapi.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
    public static extern int GetDeviceId(uint devInst, IntPtr buffer, int bufferLength, int flags);

    /// <summary>SP_DEVINFO_DATA</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInfoData
    {
        /// <summary>cbSize</summary>
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;

        /// <summary>The size to put in cbSize.</summary>
        public int StructSize { get { return Marshal.SizeOf(typeof(DeviceInfoData)); } }
    }

    /// <summary>SP_DEVICE_INTERFACE_DATA</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InterfaceData
    {
        /// <summary>cbSize</summary>
        public int Size;
        public Guid InterfaceClassGuid;
        public int Flags;
        public IntPtr Reserved;

        /// <summary>The size to put in cbSize.</summary>
        public int StructSize { get { return Marshal.SizeOf(typeof(InterfaceData)); } }
    }

    /// <summary>SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize is the size of the fixed part only.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PropertyBuffer
    {
        /// <summary>cbSize</summary>
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DevicePath;
    }

    /// <summary>DEVPROPKEY</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DevPropKey
    {
        public Guid FormatId;
        public uint PropertyId;

        public DevPropKey(Guid formatId, uint propertyId)
        {
            this.FormatId = formatId;
            this.PropertyId = propertyId;
        }
    }

    /// <summary>
    /// HIDP_VALUE_CAPS (72 bytes). The range and single usage data share the eight slots of
    /// RangeData.UsageMaxUnion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ValueCaps
    {
        public ushort UsagePage;
        public byte ReportId;
        [MarshalAs(UnmanagedType.U1)] public bool IsAlias;
        public ushort BitField;
        public ushort LinkCollection;
        public ushort LinkUsage;
        public ushort LinkUsagePage;
        [MarshalAs(UnmanagedType.U1)] public bool IsRange;
        [MarshalAs(UnmanagedType.U1)] public bool IsStringRange;
        [MarshalAs(UnmanagedType.U1)] public bool IsDesignatorRange;
        [MarshalAs(UnmanagedType.U1)] public bool IsAbsolute;
        [MarshalAs(UnmanagedType.U1)] public bool HasNull;
        public byte Reserved;
        public ushort BitSize;
        public ushort ReportCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public ushort[] Reserved2Items;
        public uint UnitsExp;
        public uint Units;
        public int LogicalMin;
        public int LogicalMax;
        public int PhysicalMin;
        public int PhysicalMax;
        public Union RangeData;

        [StructLayout(LayoutKind.Sequential)]
        public struct Union
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] UsageMaxUnion;
        }
    }

    /// <summary>
    /// HIDP_DATA (8 bytes): data index, reserved, then the raw value (or the on flag of a button).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HidpData
    {
        public ushort DataIndex;
        public ushort Reserved;
        public uint RawValue;
    }
}
