using System;
using System.Runtime.InteropServices;

/// <summary>
/// The native queries JoystickInputManager makes besides DirectInput: the number of connected Bluetooth
/// devices (its device-change counter while Bluetooth joysticks are listed) and the Bluetooth record of
/// a joystick's device (its profile), both through the Bluetooth device search of bthprops.cpl.
/// </summary>
internal static class NativeJoystickApi {

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern IntPtr BluetoothFindFirstDevice(ref NativeInterop.NativeStateHeader searchParams, IntPtr deviceInfo);

    [DllImport("bthprops.cpl", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BluetoothFindNextDevice(IntPtr find, IntPtr deviceInfo);

    [DllImport("bthprops.cpl", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BluetoothFindDeviceClose(IntPtr find);

    /// <summary>
    /// Counts the connected devices among those the search finds. The buffer holds one
    /// BLUETOOTH_DEVICE_INFO with its size set; each found device is written into it.
    /// </summary>
    public static int ReadState(ref NativeInterop.NativeStateHeader header, Rewired.Utils.Classes.Data.NativeBuffer buffer) {
        IntPtr find = BluetoothFindFirstDevice(ref header, (IntPtr)buffer);
        if (find == IntPtr.Zero) return 0;
        int count = 0;
        try {
            do {
                if (Marshal.ReadInt32((IntPtr)buffer, NativeInterop.NativeStateFactory.ConnectedOffset) != 0) count++;
            } while (BluetoothFindNextDevice(find, (IntPtr)buffer));
        } finally {
            BluetoothFindDeviceClose(find);
        }
        return count;
    }

    /// <summary>
    /// The profile of the device whose path ends in fileName: a Bluetooth device when a connected
    /// Bluetooth device's address is part of the name (Bluetooth HID device names carry the address).
    /// </summary>
    public static ControllerProfile GetProfile(string fileName) {
        if (string.IsNullOrEmpty(fileName)) return null;
        NativeInterop.NativeStateHeader header = new NativeInterop.NativeStateHeader() {
            size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeStateHeader)),
            option1 = true,
            option2 = true,
            option3 = false,
            option4 = true,
            handle = IntPtr.Zero
        };
        NativeInterop.NativeStateFactory factory = NativeInterop.NativeStateFactory.Create();
        IntPtr info = Marshal.AllocHGlobal((int)factory.size);
        try {
            Marshal.WriteInt32(info, 0, (int)factory.size);
            IntPtr find = BluetoothFindFirstDevice(ref header, info);
            if (find == IntPtr.Zero) return new ControllerProfile(false, string.Empty);
            try {
                do {
                    string address = ((ulong)Marshal.ReadInt64(info, NativeInterop.NativeStateFactory.AddressOffset)).ToString("x12");
                    if (fileName.IndexOf(address, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string name = Marshal.PtrToStringUni(IntPtr.Add(info, NativeInterop.NativeStateFactory.NameOffset), NativeInterop.NativeStateFactory.NameLength);
                    int end = name.IndexOf('\0');
                    return new ControllerProfile(true, end >= 0 ? name.Substring(0, end) : name);
                } while (BluetoothFindNextDevice(find, info));
            } finally {
                BluetoothFindDeviceClose(find);
            }
            return new ControllerProfile(false, string.Empty);
        } finally {
            Marshal.FreeHGlobal(info);
        }
    }
}

/// <summary>
/// What NativeJoystickApi.GetProfile finds about a joystick's device: whether it is connected over
/// Bluetooth, and its Bluetooth name. (ControllerProfile.cs, the full HID device class of this name,
/// can't be built: see README.)
/// </summary>
internal sealed class ControllerProfile : IDisposable {
    public readonly bool IsBluetooth;
    public readonly string BluetoothName;

    public ControllerProfile(bool isBluetooth, string bluetoothName) {
        IsBluetooth = isBluetooth;
        BluetoothName = bluetoothName;
    }

    public void Dispose() { }
}
