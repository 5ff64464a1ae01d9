/*
 * Describes a native buffer by its address, its byte count and a cookie pointer.
 */
using System;

internal struct NativeBufferDescriptor
{
    public UIntPtr BufferAddress;
    public uint ByteCount;
    public IntPtr Cookie;
}
