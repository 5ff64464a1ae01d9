/*
 * Reads UTF-16 strings from native memory and holds one pointer-sized native value as a signed or
 * unsigned integer and as an IntPtr. The string reader makes sure a two-byte terminator exists
 * before marshaling, copying into a temporary buffer if the source lacks one. Each of the two
 * structs finds the pointer width once in its static constructor. Its FromBytes then decodes 4 or
 * 8 bytes to match, so a caller can walk a byte copy of a native structure by advancing
 * PointerSize per field.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils;

internal static class NativeStringReader {

    /// <summary>
    /// Returns null for a zero or negative length. Otherwise the result ends at the first UTF-16
    /// null, or at byteLength when the source has none.
    /// </summary>
    public static string ReadUnicodeString(IntPtr pointer, int byteLength) {
        if (byteLength <= 0) return null;
        // When the last two bytes are already zero, the source is terminated and can be read in
        // place without copying.
        if (byteLength >= 2 && Marshal.ReadByte(pointer, byteLength - 1) == 0 && Marshal.ReadByte(pointer, byteLength - 2) == 0) {
            return Marshal.PtrToStringUni(pointer);
        }
        // Two extra bytes make room for a terminator. For example, an unterminated 6-byte "abc"
        // gets an 8-byte buffer with the zero written at offset 6.
        IntPtr buffer = Marshal.AllocHGlobal(byteLength + 2);
        NativeTools.CopyMemory(pointer, buffer, 0, 0, byteLength, true);
        Marshal.WriteInt16(buffer, byteLength, (short)0);
        string result = Marshal.PtrToStringUni(buffer);
        Marshal.FreeHGlobal(buffer);
        return result;
    }
}

/// <summary>
/// The three fields share offset 0, so this is a union. Both the integer field that matches the
/// pointer width and the IntPtr are always set together, so ToString and the IntPtr conversion
/// agree.
/// </summary>
[StructLayout(LayoutKind.Explicit, Pack = 1)]
internal struct NativeWord {
    [FieldOffset(0)]
    private int _int32Value;
    [FieldOffset(0)]
    private long _int64Value;
    [FieldOffset(0)]
    private IntPtr _pointerValue;

    /// <summary>
    /// Both values are set once by the static constructor, before any member runs, and every member
    /// branches on them.
    /// </summary>
    private static readonly bool _is64Bit;
    public static readonly int PointerSize;

    static NativeWord() {
        PointerSize = IntPtr.Size;
        _is64Bit = PointerSize == 8;
    }

    /// <summary>
    /// Reads IntPtr.Size bytes at startIndex as a signed integer in machine byte order: 8 bytes on
    /// 64-bit, 4 on 32-bit. The caller must supply at least that many bytes.
    /// </summary>
    public static NativeWord FromBytes(byte[] bytes, int startIndex) {
        NativeWord value = default(NativeWord);
        if (_is64Bit) {
            value._int64Value = BitConverter.ToInt64(bytes, startIndex);
            value._pointerValue = new IntPtr(value._int64Value);
        } else {
            value._int32Value = BitConverter.ToInt32(bytes, startIndex);
            value._pointerValue = new IntPtr(value._int32Value);
        }
        return value;
    }

    /// <summary>
    /// Fills the IntPtr first, then the integer field of matching width, so the value reads the
    /// same through either view.
    /// </summary>
    public static implicit operator NativeWord(IntPtr pointer) {
        NativeWord value = default(NativeWord);
        value._pointerValue = pointer;
        if (_is64Bit) value._int64Value = pointer.ToInt64();
        else value._int32Value = pointer.ToInt32();
        return value;
    }

    public static implicit operator IntPtr(NativeWord value) {
        return value._pointerValue;
    }

    /// <summary>
    /// Prints the value as a signed decimal, so on 64-bit a handle with the top bit set shows as
    /// negative.
    /// </summary>
    public override string ToString() {
        if (_is64Bit) return _int64Value.ToString();
        return _int32Value.ToString();
    }
}

/// <summary>
/// Unsigned counterpart of NativeWord with the same overlapping layout. Conversions to and from
/// IntPtr reinterpret the bits rather than range-checking them.
/// </summary>
[StructLayout(LayoutKind.Explicit, Pack = 1)]
internal struct NativeUWord {
    [FieldOffset(0)]
    private uint _uint32Value;
    [FieldOffset(0)]
    private ulong _uint64Value;
    [FieldOffset(0)]
    private IntPtr _pointerValue;

    private static readonly bool _is64Bit;
    public static readonly int PointerSize;

    static NativeUWord() {
        PointerSize = IntPtr.Size;
        _is64Bit = PointerSize == 8;
    }

    /// <summary>
    /// Reinterprets the unsigned bytes as a signed IntPtr. For example, 0xFFFFFFFF on 32-bit
    /// becomes an IntPtr of -1.
    /// </summary>
    public static NativeUWord FromBytes(byte[] bytes, int startIndex) {
        NativeUWord value = default(NativeUWord);
        if (_is64Bit) {
            value._uint64Value = BitConverter.ToUInt64(bytes, startIndex);
            value._pointerValue = new IntPtr((long)value._uint64Value);
        } else {
            value._uint32Value = BitConverter.ToUInt32(bytes, startIndex);
            value._pointerValue = new IntPtr((int)value._uint32Value);
        }
        return value;
    }

    public static implicit operator IntPtr(NativeUWord value) {
        return value._pointerValue;
    }

    public static implicit operator NativeUWord(IntPtr pointer) {
        NativeUWord value = default(NativeUWord);
        value._pointerValue = pointer;
        if (_is64Bit) value._uint64Value = (ulong)pointer.ToInt64();
        else value._uint32Value = (uint)pointer.ToInt32();
        return value;
    }

    public override string ToString() {
        if (_is64Bit) return _uint64Value.ToString();
        return _uint32Value.ToString();
    }

    /// <summary>
    /// Keeps only the low 32 bits. On 64-bit, 0x1_0000_0005 gives 5, and values above int.MaxValue
    /// turn negative in an unchecked context.
    /// </summary>
    public int ToIntValue() {
        if (_is64Bit) return (int)_uint64Value;
        return (int)_uint32Value;
    }
}
