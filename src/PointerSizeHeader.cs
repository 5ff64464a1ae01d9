/*
 * Sequential native-size length, 32-bit field and native-size offset, so size depends on platform.
 */
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential)]
struct PointerSizeHeader
{
    public System.UIntPtr NativeLength;

    public uint Reserved;

    public System.IntPtr Offset;
}
