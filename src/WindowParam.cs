/// <summary>
/// Unsigned counterpart of WindowLParam: a pointer-sized window parameter whose uint, ulong and
/// IntPtr views share offset 0. It is built from bytes or an IntPtr, read back as an IntPtr or
/// Int32, and printed as an unsigned number.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Pack = 1)]
internal struct WindowParam {
    [System.Runtime.InteropServices.FieldOffset(0)]
    private uint value32;
    [System.Runtime.InteropServices.FieldOffset(0)]
    private ulong value64;
    [System.Runtime.InteropServices.FieldOffset(0)]
    private System.IntPtr pointer;
    private static readonly bool is64Bit;
    public static readonly int PointerSize;
    static WindowParam() {
        PointerSize = System.IntPtr.Size;
        is64Bit = PointerSize == 8;
    }
    /// <summary>
    /// In a 32-bit process the uint is cast to int before making the IntPtr. This keeps the bits,
    /// so 4294967295 becomes IntPtr -1 instead of overflowing.
    /// </summary>
    public static WindowParam FromBytes(byte[] bytes, int startIndex) {
        WindowParam result;
        result = default(WindowParam);
        if (is64Bit) {
            result.value64 = System.BitConverter.ToUInt64(bytes, startIndex);
            result.pointer = new System.IntPtr((long)result.value64);
        } else {
            result.value32 = System.BitConverter.ToUInt32(bytes, startIndex);
            result.pointer = new System.IntPtr((int)result.value32);
        }
        return result;
    }
    public static implicit operator System.IntPtr(WindowParam obj) {
        return obj.pointer;
    }
    /// <summary>
    /// The casts reinterpret the bits, so IntPtr -1 stores ulong.MaxValue in a 64-bit process.
    /// </summary>
    public static implicit operator WindowParam(System.IntPtr obj) {
        WindowParam result;
        result = default(WindowParam);
        result.pointer = obj;
        if (is64Bit) {
            result.value64 = (ulong)obj.ToInt64();
        } else {
            result.value32 = (uint)obj.ToInt32();
        }
        return result;
    }
    /// <summary>
    /// Prints the unsigned value, so IntPtr -1 shows 18446744073709551615 in a 64-bit process and
    /// 4294967295 in a 32-bit one.
    /// </summary>
    public override string ToString() {
        if (is64Bit) {
            return value64.ToString();
        }
        return value32.ToString();
    }
    /// <summary>
    /// In a 64-bit process only the low 32 bits are kept, so 0x100000005 returns 5.
    /// </summary>
    public int ToInt32() {
        if (is64Bit) {
            return (int)value64;
        }
        return (int)value32;
    }
}
