using System;
using System.Runtime.InteropServices;

/// <summary>
/// Native records of the Bluetooth device search that JoystickInputManager's DeviceStateTracker runs
/// (bthprops.cpl). NativeStateHeader is BLUETOOTH_DEVICE_SEARCH_PARAMS: option1 to option4 are
/// fReturnAuthenticated, fReturnRemembered, fReturnUnknown and fReturnConnected, handle is hRadio
/// (zero: all radios). NativeStateFactory gives the size of BLUETOOTH_DEVICE_INFO, the record each found
/// device is written into; the record starts with that size.
/// </summary>
internal static class NativeInterop {

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeStateHeader {
        public uint size;
        [MarshalAs(UnmanagedType.Bool)] public bool option1;
        [MarshalAs(UnmanagedType.Bool)] public bool option2;
        [MarshalAs(UnmanagedType.Bool)] public bool option3;
        [MarshalAs(UnmanagedType.Bool)] public bool option4;
        [MarshalAs(UnmanagedType.Bool)] public bool issueInquiry;
        public byte timeoutMultiplier;
        public IntPtr handle;
    }

    internal struct NativeStateFactory {
        // BLUETOOTH_DEVICE_INFO: size, address, class, connected, remembered, authenticated, two SYSTEMTIMEs, 248 WCHAR name
        public const int AddressOffset = 8;
        public const int ConnectedOffset = 20;
        public const int NameOffset = 64;
        public const int NameLength = 248;

        public uint size;

        public static NativeStateFactory Create() {
            return new NativeStateFactory() { size = (uint)(NameOffset + NameLength * 2) };
        }
    }
}
