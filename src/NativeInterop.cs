using System;
using System.Runtime.InteropServices;

/// <summary>
/// Native records of the Bluetooth device search that JoystickInputManager's DeviceStateTracker runs
/// (bthprops.cpl). NativeStateHeader is BLUETOOTH_DEVICE_SEARCH_PARAMS: the four return flags are
/// fReturnAuthenticated, fReturnRemembered, fReturnUnknown and fReturnConnected, handle is hRadio
/// (zero: all radios). NativeStateFactory gives the size of BLUETOOTH_DEVICE_INFO, the record each found
/// device is written into; the record starts with that size. NativeLayoutFactory is the whole
/// BLUETOOTH_DEVICE_INFO record, which the HID device scan (CapabilityCatalog) reads field by field.
/// </summary>
internal static class NativeInterop {

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeStateHeader {
        public uint size;
        [MarshalAs(UnmanagedType.Bool)] public bool returnAuthenticated;
        [MarshalAs(UnmanagedType.Bool)] public bool returnRemembered;
        [MarshalAs(UnmanagedType.Bool)] public bool returnUnknown;
        [MarshalAs(UnmanagedType.Bool)] public bool returnConnected;
        [MarshalAs(UnmanagedType.Bool)] public bool issueInquiry;
        public byte timeoutMultiplier;
        public IntPtr handle;
    }

    internal struct NativeStateFactory {
        public uint size;

        public static NativeStateFactory Create() {
            return new NativeStateFactory() { size = (uint)Marshal.SizeOf(typeof(NativeLayoutFactory)) };
        }
    }

    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindFirstDevice", SetLastError = true)]
    public static extern IntPtr BluetoothFindFirstDevice(ref NativeStateHeader searchParams, IntPtr deviceInfo);

    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindFirstDevice", SetLastError = true)]
    public static extern IntPtr BluetoothFindFirstDevice(ref NativeStateHeader searchParams, ref NativeLayoutFactory deviceInfo);

    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindNextDevice", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BluetoothFindNextDevice(IntPtr find, IntPtr deviceInfo);

    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindNextDevice", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BluetoothFindNextDevice(IntPtr find, ref NativeLayoutFactory deviceInfo);

    [DllImport("bthprops.cpl", EntryPoint = "BluetoothFindDeviceClose", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BluetoothFindDeviceClose(IntPtr find);

    /// <summary>
    /// BLUETOOTH_DEVICE_INFO: the device's address, class, state and name. Connected sits at byte
    /// offset 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NativeLayoutFactory
    {
        public uint Size;
        public BluetoothAddress Address;
        public uint ClassOfDevice;
        [MarshalAs(UnmanagedType.Bool)] public bool Connected;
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
    public struct BluetoothAddress
    {
        public ulong Value;

        /// <summary>
        /// Reads an address written as 12 hex digits, with or without ':' or '-' between the bytes;
        /// success is false for any other text.
        /// </summary>
        public static BluetoothAddress Parse(string text, out bool success)
        {
            BluetoothAddress address = new BluetoothAddress();
            success = false;
            if (string.IsNullOrEmpty(text)) return address;
            string hex = text.Replace(":", "").Replace("-", "");
            ulong value;
            if (hex.Length != 12 || !ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out value)) return address;
            address.Value = value;
            success = true;
            return address;
        }

        public bool Equals(ref BluetoothAddress other)
        {
            return (this.Value & 0xFFFFFFFFFFFFUL) == (other.Value & 0xFFFFFFFFFFFFUL);
        }
    }
}
