using System;
using System.Runtime.InteropServices;

/// <summary>
/// One registered raw input usage and its target window, as read back from the registration list.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RawInputDeviceEntry
{
    public ushort UsagePage;
    public ushort Usage;
    public int Flags;
    public IntPtr Target;

    public static int Size
    {
        get { return Marshal.SizeOf(typeof(RawInputDeviceEntry)); }
    }
}
