using System;
using System.Runtime.InteropServices;

/// <summary>
/// The Bluetooth device search (bthprops.cpl): the search parameters, the device info record and the
/// find-first/next/close calls, and a Bluetooth address read from a device's serial number string.
/// </summary>
internal static class NativeInterop
{
    /// <summary>BluetoothFindFirstDevice</summary>
    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindFirstDevice", SetLastError = true)]
    public static extern IntPtr rmEyktnpGDattDKIvoTMkqkjDUmg(ref NativeDeviceHeader searchParams, IntPtr deviceInfo);

    /// <summary>BluetoothFindFirstDevice</summary>
    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindFirstDevice", SetLastError = true)]
    public static extern IntPtr rmEyktnpGDattDKIvoTMkqkjDUmg(ref NativeDeviceHeader searchParams, ref NativeLayoutFactory deviceInfo);

    /// <summary>BluetoothFindNextDevice</summary>
    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindNextDevice", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool JuDbDXDGgCRciCbTOBQOdEMclDRu(IntPtr find, IntPtr deviceInfo);

    /// <summary>BluetoothFindNextDevice</summary>
    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindNextDevice", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool JuDbDXDGgCRciCbTOBQOdEMclDRu(IntPtr find, ref NativeLayoutFactory deviceInfo);

    /// <summary>BluetoothFindDeviceClose</summary>
    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindDeviceClose", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GVjjodptkYJOGOrdCPSJYdkkTTe(IntPtr find);

    /// <summary>
    /// BLUETOOTH_DEVICE_SEARCH_PARAMS: which remembered, authenticated, unknown and connected
    /// devices the search returns, and the radio to search on (zero: all radios).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeDeviceHeader
    {
        public uint Size;
        [MarshalAs(UnmanagedType.Bool)] public bool IncludeJoysticks;
        [MarshalAs(UnmanagedType.Bool)] public bool IncludeGamepads;
        [MarshalAs(UnmanagedType.Bool)] public bool IncludeMice;
        [MarshalAs(UnmanagedType.Bool)] public bool IncludeKeyboards;
        [MarshalAs(UnmanagedType.Bool)] public bool IssueInquiry;
        public byte TimeoutMultiplier;
        public IntPtr Context;
    }

    /// <summary>
    /// BLUETOOTH_DEVICE_INFO: the device's address, class, state and name. Connected sits at byte
    /// offset 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NativeLayoutFactory
    {
        public uint Size;
        /// <summary>Address</summary>
        public KJAFGIKGXdgBzARzQvvKclMgekfq nkbOUuLiqvERPCtXqONrcItYOBTH;
        public uint ClassOfDevice;
        /// <summary>Connected</summary>
        [MarshalAs(UnmanagedType.Bool)] public bool skpahsUfjwCeoGdGaCwFfSajYCzt;
        [MarshalAs(UnmanagedType.Bool)] public bool Remembered;
        [MarshalAs(UnmanagedType.Bool)] public bool Authenticated;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] LastSeen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] LastUsed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string Name;

        public static NativeLayoutFactory CreateDefaultHeader()
        {
            NativeLayoutFactory info = new NativeLayoutFactory();
            info.Size = (uint)Marshal.SizeOf(typeof(NativeLayoutFactory));
            info.LastSeen = new ushort[8];
            info.LastUsed = new ushort[8];
            info.Name = string.Empty;
            return info;
        }
    }

    /// <summary>
    /// BLUETOOTH_ADDRESS: six bytes in the low part of a 64-bit value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KJAFGIKGXdgBzARzQvvKclMgekfq
    {
        public ulong Value;

        /// <summary>
        /// Reads an address written as 12 hex digits, with or without ':' or '-' between the bytes;
        /// success is false for any other text.
        /// </summary>
        public static KJAFGIKGXdgBzARzQvvKclMgekfq hvcChEKHEhhgpTiDtsCrwRVbxucR(string text, out bool success)
        {
            KJAFGIKGXdgBzARzQvvKclMgekfq address = new KJAFGIKGXdgBzARzQvvKclMgekfq();
            success = false;
            if (string.IsNullOrEmpty(text)) return address;
            string hex = text.Replace(":", "").Replace("-", "");
            ulong value;
            if (hex.Length != 12 || !ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out value)) return address;
            address.Value = value;
            success = true;
            return address;
        }

        /// <summary>Equals</summary>
        public bool eWHDuWCUDLnfvjUIgiUgpqLFRFgV(ref KJAFGIKGXdgBzARzQvvKclMgekfq other)
        {
            return (this.Value & 0xFFFFFFFFFFFFUL) == (other.Value & 0xFFFFFFFFFFFFUL);
        }
    }
}
