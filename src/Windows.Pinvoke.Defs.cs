/// <summary>
/// Bit-level conversions between numeric types.
/// </summary>
internal static class BitCast {
	/// <summary>
	/// Copies the raw bytes through a pointer with no numeric conversion, so 1.0f gives 0x3F800000
	/// (1065353216) rather than 1.
	/// </summary>
	public static unsafe int FloatToInt32Bits(float a) { return *((int*)&a); }
	public static unsafe uint FloatToUInt32Bits(float a) { return *((uint*)&a); }
	public static unsafe float Int32BitsToFloat(int a) { return *((float*)&a); }
	public static unsafe float UInt32BitsToFloat(uint a) { return *((float*)&a); }
	/// <summary>
	/// Works the same way on eight bytes: 1.0 gives 0x3FF0000000000000.
	/// </summary>
	public static unsafe long DoubleToInt64Bits(double a) { return *((long*)&a); }
	public static unsafe ulong DoubleToUInt64Bits(double a) { return *((ulong*)&a); }
	public static unsafe double Int64BitsToDouble(long a) { return *((double*)&a); }
	public static unsafe double UInt64BitsToDouble(ulong a) { return *((double*)&a); }
}
