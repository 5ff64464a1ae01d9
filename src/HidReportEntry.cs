using System;
using System.Runtime.InteropServices;

/// <summary>
/// RAWINPUTDEVICE: one usage to register for with RegisterRawInputDevices.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct HidReportEntry
{
    public short UsagePage;
    public short Usage;
    public int Flags;
    public IntPtr TargetHandle;
}
