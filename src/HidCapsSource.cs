using System;
using System.Runtime.InteropServices;

/// <summary>
/// The HID wrapper of hid.dll, SetupAPI and the kernel32 file calls: HID caps, preparsed data,
/// report parsing (HidP_*), device strings and output reports.
/// </summary>
internal static class HidCapsSource
{
    public const int HidpStatusSuccess = 0x110000;

    /// <summary>HidD_GetPreparsedData</summary>
    [DllImport("hid.dll", EntryPoint = "HidD_GetPreparsedData", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool RCKHPUBWraTAWnviHiQwtCACcEX(IntPtr hidDeviceObject, ref IntPtr preparsedData);

    /// <summary>HidD_FreePreparsedData</summary>
    [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool ancyhzRiiVwCWdgcjuayJBSgCFaF(IntPtr preparsedData);

    /// <summary>HidP_GetUsages</summary>
    [DllImport("hid.dll", EntryPoint = "HidP_GetUsages")]
    public static extern int lcodxPCpzITvVNcIrlWeZITTfwb(int reportType, ushort usagePage, ushort linkCollection, IntPtr usageList, ref uint usageLength, IntPtr preparsedData, IntPtr report, uint reportLength);

    /// <summary>HidP_GetUsageValueArray</summary>
    [DllImport("hid.dll", EntryPoint = "HidP_GetUsageValueArray")]
    public static extern int tCAEiBDYhqkudLMGKhrMsfGbepP(int reportType, ushort usagePage, ushort linkCollection, ushort usage, IntPtr usageValue, ushort usageValueByteLength, IntPtr preparsedData, IntPtr report, uint reportLength);

    /// <summary>HidP_MaxDataListLength</summary>
    [DllImport("hid.dll", EntryPoint = "HidP_MaxDataListLength")]
    public static extern int riWptOPTsqiCjIzRpmlkFOdhIUy(int reportType, IntPtr preparsedData);

    /// <summary>HidP_GetData</summary>
    [DllImport("hid.dll", EntryPoint = "HidP_GetData")]
    public static extern int fkQhLymPxCxkutqkgKmpCYCQkjh(int reportType, IntPtr dataList, ref uint dataLength, IntPtr preparsedData, IntPtr report, uint reportLength);

    [DllImport("hid.dll", EntryPoint = "HidP_GetCaps")]
    public static extern int GetCaps(IntPtr preparsedData, out HidCaps capabilities);

    [DllImport("hid.dll", EntryPoint = "HidP_GetValueCaps")]
    public static extern int GetValueCaps(int reportType, [In, Out] ValueCaps[] valueCaps, ref ushort valueCapsLength, IntPtr preparsedData);

    [DllImport("hid.dll", EntryPoint = "HidP_GetButtonCaps")]
    public static extern int GetButtonCaps(int reportType, [In, Out] TBMHpMWQxDQfIlTANmyrgcMepqR[] buttonCaps, ref ushort buttonCapsLength, IntPtr preparsedData);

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
    public struct COagNqEDBOjdQijtKYCPiTRgcnKA
    {
        public ushort tQuvOGgxTRVEflgJRkHDuczjoNF;
        public ushort Reserved;
        public uint KdewVvdLUIjFOXHUUIMYhDDrsIr;
    }
}
