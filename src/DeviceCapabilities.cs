/*
 * Groups an index, version, native handle, length, pointer and offset.
 */
using System;

internal struct DeviceCapabilities
{
    internal int Index;
    public int Version;
    internal IntPtr Handle;
    internal int Length;
    internal IntPtr Pointer;
    internal int Offset;
}
