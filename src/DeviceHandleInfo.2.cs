/*
 * Pairs a DeviceKey with a native handle stored as an IntPtr.
 */
using System;

internal struct DeviceHandleInfo
{
    public DeviceKey Key;

    public IntPtr Handle;
}
