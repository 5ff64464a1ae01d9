/*
 * Reads and holds an unsigned value whose width matches the process pointer size, 8 bytes in a
 * 64-bit process and 4 otherwise, and converts it to uint, ulong or text. The width is fixed once
 * by the static constructor from IntPtr.Size.
 */
using System;

internal struct NativeWord {
    private uint value32;

    private ulong value64;

    private static readonly bool is64Bit;

    public static readonly int PointerSize;

    static NativeWord() {
        is64Bit = IntPtr.Size == 8;
        PointerSize = (is64Bit ? 8 : 4);
    }

    public static NativeWord FromBytes(byte[] bytes, int offset) {
        NativeWord result = default(NativeWord);
        if (is64Bit) {
            result.value64 = BitConverter.ToUInt64(bytes, offset);
        } else {
            result.value32 = BitConverter.ToUInt32(bytes, offset);
        }
        return result;
    }

    public static implicit operator uint(NativeWord obj) {
        if (is64Bit) {
            // On 64-bit this cast keeps only the low 32 bits, so 0x100000002 becomes 2.
            return (uint)obj.value64;
        }
        return obj.value32;
    }

    public static implicit operator ulong(NativeWord obj) {
        if (is64Bit) {
            return obj.value64;
        }
        return obj.value32;
    }

    public override string ToString() {
        if (is64Bit) {
            return value64.ToString();
        }
        return value32.ToString();
    }
}
