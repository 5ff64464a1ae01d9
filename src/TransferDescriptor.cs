/*
 * Default-layout transfer record: address, size, buffer, tag, count and descriptor.
 */
using System;

internal struct TransferDescriptor
{
	public IntPtr Address;
	public uint Size;
	public IntPtr Buffer;
	public IntPtr Tag;
	public uint Count;
	public DescriptorRecord Descriptor;
}
