/*
 * Only Minor is public; the other fields of the struct are internal.
 */
using System;

internal struct NativeDeviceInfo
{
    internal int Major;

    public int Minor;

    internal IntPtr Handle;

    internal int Status;

    internal IntPtr Context;

    internal int Reserved;
}
