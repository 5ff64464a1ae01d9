/*
 * Reads a pointer-width unsigned integer from a byte array at an offset, using 8 or 4 bytes
 * depending on the process pointer size, which the static constructor detects once. Only the field
 * for that width is set, and conversions widen or cut it.
 */
using System;
using UnityEngine;

internal struct PointerSizedValue {

    private UInt32 uint32;
    private UInt64 uint64;

    private static readonly bool s_64bit;
    public static readonly int SizeInBytes;

    static PointerSizedValue() {
        s_64bit = IntPtr.Size == 8;
        SizeInBytes = s_64bit ? 8 : 4;
    }

    public static PointerSizedValue FromBytes(byte[] bytes, int ptr) {
        var value = new PointerSizedValue();
        if(s_64bit) {
            // Uses machine byte order, and ptr plus SizeInBytes must lie within bytes.
            value.uint64 = BitConverter.ToUInt64(bytes, ptr);
        } else {
            value.uint32 = BitConverter.ToUInt32(bytes, ptr);
        }
        return value;
    }

    public static implicit operator UInt32(PointerSizedValue obj) {
        // Drops the high 32 bits, so 0x100000002 becomes 2.
        if(s_64bit) return (UInt32)obj.uint64;
        return obj.uint32;
    }

    public static implicit operator UInt64(PointerSizedValue obj) {
        if(s_64bit) return obj.uint64;
        return obj.uint32;
    }

    public override string ToString() {
        if(s_64bit) return uint64.ToString();
        return uint32.ToString();
    }
}
