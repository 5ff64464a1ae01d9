/// <summary>
/// Holds a signed pointer-sized window message parameter as an explicit-layout union. Its 32-bit,
/// 64-bit and IntPtr fields all start at offset 0, and it converts from raw bytes or an IntPtr,
/// choosing the view by process bitness.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Pack = 1)]
internal struct WindowLParam {
    [System.Runtime.InteropServices.FieldOffset(0)]
    private int value32;
    [System.Runtime.InteropServices.FieldOffset(0)]
    private long value64;
    [System.Runtime.InteropServices.FieldOffset(0)]
    private System.IntPtr pointer;
    /// <summary>
    /// Set once by the static constructor from IntPtr.Size; true selects the 8-byte view and false
    /// the 4-byte view.
    /// </summary>
    private static readonly bool is64Bit;
    public static readonly int PointerSize;
    static WindowLParam() {
        PointerSize = System.IntPtr.Size;
        is64Bit = PointerSize == 8;
    }
    /// <summary>
    /// Reads 8 bytes from startIndex in a 64-bit process and 4 bytes in a 32-bit one. The array
    /// must hold that many bytes from startIndex, or BitConverter throws. The value is read signed,
    /// so -1 stays -1 as an IntPtr.
    /// </summary>
    public static WindowLParam FromBytes(byte[] bytes, int startIndex) {
        WindowLParam result;
        result = default(WindowLParam);
        if (is64Bit) {
            result.value64 = System.BitConverter.ToInt64(bytes, startIndex);
            result.pointer = new System.IntPtr(result.value64);
        } else {
            result.value32 = System.BitConverter.ToInt32(bytes, startIndex);
            result.pointer = new System.IntPtr(result.value32);
        }
        return result;
    }
    /// <summary>
    /// pointer and the numeric field share the same memory, so the second write stores the same
    /// bits again.
    /// </summary>
    public static implicit operator WindowLParam(System.IntPtr obj) {
        WindowLParam result;
        result = default(WindowLParam);
        result.pointer = obj;
        if (is64Bit) {
            result.value64 = obj.ToInt64();
        } else {
            result.value32 = obj.ToInt32();
        }
        return result;
    }
    public static implicit operator System.IntPtr(WindowLParam obj) {
        return obj.pointer;
    }
    /// <summary>
    /// Prints the signed decimal value, for example -1 for an all-ones parameter.
    /// </summary>
    public override string ToString() {
        if (is64Bit) {
            return value64.ToString();
        }
        return value32.ToString();
    }
}
