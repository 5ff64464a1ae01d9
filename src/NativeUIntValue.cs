using System;
using System.Runtime.InteropServices;

/// <summary>
/// Stores a 32-bit or 64-bit unsigned ID or pointer and allows operations on those values.
/// </summary>
[StructLayout(LayoutKind.Explicit, Pack = 1)]
internal struct NativeUIntValue
{
    /// <summary>
    /// Overlaid like NativeIntValue; writing one field rewrites the others' low bytes.
    /// </summary>
    [FieldOffset(0)]
    private UInt32 uint32Value;
    [FieldOffset(0)]
    private UInt64 uint64Value;
    [FieldOffset(0)]
    private nint pointer;
    private static readonly bool is64Bit;
    public static readonly Int32 PointerSize;

    static NativeUIntValue()
    {
        PointerSize = System.IntPtr.Size;
        is64Bit = (PointerSize == 8);
    }

    /// <summary>
    /// Gets a value read from a byte array, starting at the specified location within the array.
    /// </summary>
    /// <param name="offset">Byte offset to the start of the value.</param>
    public static NativeUIntValue FromBytes(byte[] bytes, int offset)
    {
        NativeUIntValue result = new NativeUIntValue();
        if (is64Bit)
        {
            result.uint64Value = System.BitConverter.ToUInt64(bytes, offset);
            // The unsigned value is reinterpreted as signed for IntPtr, so 0xFFFFFFFFFFFFFFFF
            // becomes -1 with the same bits.
            result.pointer = new IntPtr((Int64)result.uint64Value);
        } else
        {
            result.uint32Value = System.BitConverter.ToUInt32(bytes, offset);
            // On 32 bits, 0xFFFFFFFF casts to -1 for the IntPtr with the bits unchanged.
            result.pointer = new IntPtr((Int32)result.uint32Value);
        }
        return result;
    }

    public static implicit operator IntPtr(NativeUIntValue obj)
    {
        return obj.pointer;
    }

    public static implicit operator NativeUIntValue(IntPtr obj)
    {
        NativeUIntValue result = new NativeUIntValue();
        // Set before the sized field, which then rewrites the same bytes with an equal bit
        // pattern.
        result.pointer = obj;
        if (is64Bit)
        {
            result.uint64Value = (UInt64)obj.ToInt64();
        } else
        {
            result.uint32Value = (UInt32)obj.ToInt32();
        }
        return result;
    }

    public override string ToString()
    {
        if (is64Bit)
        {
            return uint64Value.ToString();
        }
        return uint32Value.ToString();
    }

    /// <summary>
    /// Converts the stored value to a 32-bit signed integer.
    /// </summary>
    public Int32 AsInt32()
    {
        if (is64Bit)
        {
            // Keeps only the low 32 bits, so 0x1_0000_0005 gives 5.
            return (Int32)uint64Value;
        }
        return (Int32)uint32Value;
    }
}
