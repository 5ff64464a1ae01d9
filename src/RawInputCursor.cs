using System;
using System.Runtime.InteropServices;

/// <summary>
/// RAWINPUTHEADER: the header in front of each raw input record.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RawInputCursor
{
    public ViewMode Type;
    public int Size;
    public IntPtr DeviceHandle;
    public IntPtr WParam;
}
