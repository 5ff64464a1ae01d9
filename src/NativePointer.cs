/*
 * Wraps a pointer-sized value in a struct whose 32-bit, 64-bit and IntPtr views all start at
 * offset zero. The static constructor picks the width from IntPtr.Size. Reading, conversion,
 * ToString and AsInt32 all use the view of that width.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

/// <summary>
/// The fields overlap, so writing any one rewrites the same bytes the others read.
/// </summary>
[StructLayout(LayoutKind.Explicit, Pack = 1)]
internal struct NativePointer
{
    [FieldOffset(0)]
    private uint _value32;

    [FieldOffset(0)]
    private ulong _value64;

    [FieldOffset(0)]
    private IntPtr _pointer;

    private static readonly bool _is64Bit;

    public static readonly int PointerSize;

    static NativePointer()
    {
        PointerSize = IntPtr.Size;
        _is64Bit = PointerSize == 8;
    }

    public static NativePointer ReadFromBytes(byte[] bytes, int startIndex)
    {
        NativePointer result = default(NativePointer);
        if (_is64Bit)
        {
            result._value64 = BitConverter.ToUInt64(bytes, startIndex);
            // Rewrites the same bytes with the same value, keeping all three views consistent.
            result._pointer = new IntPtr((long)result._value64);
        }
        else
        {
            result._value32 = BitConverter.ToUInt32(bytes, startIndex);
            // The int cast keeps the bit pattern, so 0xFFFFFFFF becomes a pointer of -1.
            result._pointer = new IntPtr((int)result._value32);
        }
        return result;
    }

    public static implicit operator IntPtr(NativePointer value)
    {
        return value._pointer;
    }

    public static implicit operator NativePointer(IntPtr value)
    {
        NativePointer result = default(NativePointer);
        result._pointer = value;
        if (_is64Bit)
        {
            result._value64 = (ulong)value.ToInt64();
        }
        else
        {
            result._value32 = (uint)value.ToInt32();
        }
        return result;
    }

    public override string ToString()
    {
        if (_is64Bit) return _value64.ToString();
        return _value32.ToString();
    }

    public int AsInt32()
    {
        // Truncates to the low 32 bits on 64-bit; for example, 0x100000005 returns 5.
        if (_is64Bit) return (int)_value64;
        return (int)_value32;
    }
}

#pragma warning restore 1591
