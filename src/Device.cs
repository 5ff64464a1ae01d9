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
    string ProductName { get; }
    HidCaps Caps { get; }
    HidAttributes Attributes { get; }
    string DevicePath { get; }
    string Description { get; }
    bool IsVirtual { get; set; }
    HidReportItem[] ValueCaps { get; }
    TBMHpMWQxDQfIlTANmyrgcMepqR[] ButtonCaps { get; }
    string InstanceId { get; }
    string Manufacturer { get; }
    int HubId { get; }
    int PortId { get; }
    bool IsBluetooth { get; }
    string BluetoothName { get; }
    bool IsXInputDevice { get; }

    void OpenDevice();
    void OpenDevice(Toggle readMode, Toggle writeMode, DeviceShareMode shareMode);
    void CloseDevice();
    bool ReadFeatureData(out byte[] data, byte reportId = 0);
    string ReadProductName();
    string ReadManufacturer();
    bool ReadManufacturer(out byte[] data);
    string ReadSerialNumber();
    bool ReadSerialNumber(out byte[] data);
    string ReadPhysicalDescriptor();
    bool ReadPhysicalDescriptor(out byte[] data);
    bool Write(byte[] data);
    bool Write(byte[] data, int timeout);
    bool WriteFeatureData(byte[] data);
    bool WriteOutputReportRaw(Rewired.HID.OutputReport report);
}
