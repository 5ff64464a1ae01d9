using System.Diagnostics;
using Rewired;

/// <summary>
/// Copies raw bits with no numeric conversion, so each pair of types must be the same size: 4 bytes
/// for float, 8 bytes for double.
/// </summary>
internal static class UnsafeBitConverter {

    /// <summary>
    /// IEEE 754 layout, so 1.0f gives 0x3F800000 (1065353216). The sign bit lands in bit 31, so
    /// -1.0f gives a negative int here.
    /// </summary>
    public static unsafe int FloatToInt32Bits(float value) { return *((int*)&value); }
    public static unsafe uint FloatToUInt32Bits(float value) { return *((uint*)&value); }

    public static unsafe float Int32BitsToFloat(int value) { return *((float*)&value); }
    public static unsafe float UInt32BitsToFloat(uint value) { return *((float*)&value); }

    public static unsafe long DoubleToInt64Bits(double value) { return *((long*)&value); }
    public static unsafe ulong DoubleToUInt64Bits(double value) { return *((ulong*)&value); }

    public static unsafe double Int64BitsToDouble(long value) { return *((double*)&value); }
    public static unsafe double UInt64BitsToDouble(ulong value) { return *((double*)&value); }
}

#pragma warning restore 1591
