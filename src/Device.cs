using System;

/// <summary>
/// A HID device: its handle and open state, caps and attributes, identity strings, feature and
/// output reports. RawInputManager.RawHidDevice (raw input only) and DeviceCapabilities2 (opened
/// through its file path) implement it; the HID joysticks read it.
/// </summary>
internal interface Device : IDisposable
{
    IntPtr Handle { get; }
    bool IsOpen { get; }
    bool IsConnected { get; }
    HidCaps Caps { get; }
    HidAttributes Attributes { get; }
    string DevicePath { get; }
    string Description { get; }
    HidReportItem[] ValueCaps { get; }
    HidButtonCaps[] ButtonCaps { get; }
    string InstanceId { get; }
    int HubId { get; }
    int PortId { get; }
    bool IsBluetooth { get; }
    string BluetoothName { get; }
    bool IsXInputDevice { get; }

    void OpenDevice();
    void CloseDevice();
    bool ReadFeatureData(out byte[] data, byte reportId = 0);
    string ReadProductName();
    string ReadManufacturer();
    string ReadSerialNumber();
    bool WriteOutputReportRaw(Rewired.HID.OutputReport report);
}
