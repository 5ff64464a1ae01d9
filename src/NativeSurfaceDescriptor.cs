/*
 * Describes a native memory block by its address and byte length, along with two handles, flags
 * and a payload.
 */
using System;

internal struct NativeSurfaceDescriptor
{
	public IntPtr BaseAddress;

	public uint ByteLength;

	public IntPtr ContextHandle;

	public IntPtr OwnerHandle;

	public uint Flags;

	public ResourceHandle Payload;
}
