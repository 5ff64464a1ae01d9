/*
 * Sequential interop record: a mode, flags, then two native-sized pointers.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct HandleRecord
{
    public AxisMode Kind;
    public int Flags;
    public IntPtr Handle;
    public IntPtr Context;
}
