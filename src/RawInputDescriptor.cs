/*
 * Raw input header holding a device class, flags, a handle and a data pointer.
 */
using System;

internal struct RawInputDescriptor
{
    public DeviceClass Descriptor;
    public int Flags;
    public nint Handle;
    public nint DataPointer;
}
