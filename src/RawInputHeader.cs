using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct RawInputHeader
{
    public ushort TypeCode;
    public ushort Reserved;
    public Int32 Length;
    public IntPtr Handle;

    /// <summary>
    /// Two ushorts plus an Int32 make 8 bytes, then the handle: 12 on 32-bit, 16 on 64-bit.
    /// </summary>
    public static int HeaderSize => 8 + IntPtr.Size;

    /// <summary>
    /// The fields are read one by one at fixed offsets, with no padding assumed between them.
    /// </summary>
    public static RawInputHeader ReadFromPointer(IntPtr pointer)
    {
        RawInputHeader header = default(RawInputHeader);
        Int32 offset = 0;
        header.TypeCode = (ushort)Marshal.ReadInt16(pointer); offset += 2;
        header.Reserved = (ushort)Marshal.ReadInt16(pointer, offset); offset += 2;
        header.Length = Marshal.ReadInt32(pointer, offset); offset += 4;
        header.Handle = Marshal.ReadIntPtr(pointer, offset);
        return header;
    }
}
