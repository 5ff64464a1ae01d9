using System.Runtime.InteropServices;

/// <summary>
/// RID_DEVICE_INFO as GetRawInputDeviceInfo fills it: size, device type, then the HID member of the
/// union (vendor, product, version, usage page, usage).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
internal struct DeviceDetails
{
    [FieldOffset(0)]
    public int Size;
    [FieldOffset(4)]
    public ViewMode Type;
    [FieldOffset(8)]
    public HidDetails Hid;

    [StructLayout(LayoutKind.Sequential)]
    internal struct HidDetails
    {
        public int VendorId;
        public int ProductId;
        public int VersionNumber;
        public DeviceUsagePage UsagePage;
        public DeviceUsage Usage;
    }
}
