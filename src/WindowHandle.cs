using System;
using System.Runtime.InteropServices;

/// <summary>
/// All three fields share offset zero, so only the field that matches the pointer size holds a
/// meaningful value.
/// </summary>
[StructLayout(LayoutKind.Explicit, Pack = 1)]
internal struct WindowHandle
{
    [FieldOffset(0)]
    private uint value32;

    [FieldOffset(0)]
    private ulong value64;

    [FieldOffset(0)]
    private IntPtr pointer;

    private static readonly bool is64Bit;

    public static readonly int PointerSize;

    static WindowHandle()
    {
        PointerSize = IntPtr.Size;
        is64Bit = PointerSize == 8;
    }

    /// <summary>
    /// Reads four bytes on 32-bit and eight on 64-bit, so the buffer must hold PointerSize bytes
    /// from the offset.
    /// </summary>
    public static WindowHandle FromBytes(byte[] bytes, int offset)
    {
        WindowHandle handle = default(WindowHandle);
        if (is64Bit)
        {
            handle.value64 = BitConverter.ToUInt64(bytes, offset);
            handle.pointer = new IntPtr((long)handle.value64);
        } else
        {
            handle.value32 = BitConverter.ToUInt32(bytes, offset);
            handle.pointer = new IntPtr((int)handle.value32);
        }
        return handle;
    }

    public static implicit operator IntPtr(WindowHandle obj) => obj.pointer;

    /// <summary>
    /// Copies the pointer into the field that matches its size, so ToString and ToInt32 read a
    /// filled field.
    /// </summary>
    public static implicit operator WindowHandle(IntPtr obj)
    {
        WindowHandle handle = default(WindowHandle);
        handle.pointer = obj;
        if (is64Bit)
            handle.value64 = (ulong)obj.ToInt64();
        else
            handle.value32 = (uint)obj.ToInt32();
        return handle;
    }

    public override string ToString()
    {
        if (is64Bit)
            return value64.ToString();
        return value32.ToString();
    }

    /// <summary>
    /// On 64-bit the upper 32 bits are dropped.
    /// </summary>
    public int ToInt32()
    {
        if (is64Bit)
            return (Int32)value64;

        return (Int32)value32;
    }
}
