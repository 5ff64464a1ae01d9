/*
 * Sequential struct: an unsigned pointer-sized Address, a 32-bit Length and a pointer-sized Tag.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct MemoryBlock
{
    public nuint Address;

    public uint Length;

    public nint Tag;
}
