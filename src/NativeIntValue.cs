/*
 * Holds a signed native-width integer or pointer, with three fields overlaid at offset 0; the
 * static constructor picks 32-bit or 64-bit handling from IntPtr.Size.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit, Pack = 1)]
internal struct NativeIntValue
{
    [FieldOffset(0)]
    private Int32 int32Value;
    [FieldOffset(0)]
    private Int64 int64Value;
    [FieldOffset(0)]
    private nint pointer;
    /// <summary>
    /// Set once per process, so every instance uses the same width.
    /// </summary>
    private static readonly bool is64Bit;
    public static readonly Int32 PointerSize;

    static NativeIntValue()
    {
        PointerSize = IntPtr.Size;
        is64Bit = (PointerSize == 8);
    }

    public static NativeIntValue FromBytes(byte[] bytes, int offset)
    {
        NativeIntValue result = new NativeIntValue();
        if (is64Bit)
        {
            // Reads eight bytes in machine byte order; bytes needs at least offset + 8 entries or
            // BitConverter throws.
            result.int64Value = BitConverter.ToInt64(bytes, offset);
            result.pointer = new IntPtr(result.int64Value);
        } else
        {
            result.int32Value = BitConverter.ToInt32(bytes, offset);
            result.pointer = new IntPtr(result.int32Value);
        }
        return result;
    }

    public static implicit operator NativeIntValue(IntPtr obj)
    {
        NativeIntValue result = new NativeIntValue();
        if (is64Bit)
        {
            result.int64Value = obj.ToInt64();
            result.pointer = obj;
        } else
        {
            // On 32-bit the pointer field overlaps these same four bytes, so it needs no separate
            // write.
            result.int32Value = obj.ToInt32();
        }
        return result;
    }

    public static implicit operator IntPtr(NativeIntValue obj)
    {
        return obj.pointer;
    }

    public override string ToString()
    {
        if (is64Bit)
        {
            return int64Value.ToString();
        }
        return int32Value.ToString();
    }
}
