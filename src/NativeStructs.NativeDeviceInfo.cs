[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct NativeDeviceInfo {
    public NativeDeviceHandle Device;
    public int ReportCount;
    public int ReportSize;
    public int Flags;
}
