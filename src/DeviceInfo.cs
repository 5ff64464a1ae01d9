/*
 * Sequential layout keeps the handles, sizes, Guid and position in declared order for native
 * interop.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct DeviceInfo {
    public IntPtr Handle;
    public int Width;
    public int Height;
    public IntPtr ParentHandle;
    public Guid InterfaceId;
    public int Left;
    public int Top;
}
