/// <summary>
/// Reinterprets the bits of a float or double as a same-width integer and back through pointer
/// casts, with no numeric conversion; 1.0f gives 0x3F800000 (1065353216). Unsafe code must be
/// enabled.
/// </summary>
internal static class RawBitCasts
{
	public static unsafe int FloatToInt32Bits(float a)
		{
		return *(int*)&a;
	}

	public static unsafe uint FloatToUInt32Bits(float a)
		{
		return *(uint*)&a;
	}

	public static unsafe float Int32BitsToFloat(int a)
		{
		return *(float*)&a;
	}

	public static unsafe float UInt32BitsToFloat(uint a)
		{
		return *(float*)&a;
	}

	public static unsafe long DoubleToInt64Bits(double a)
		{
		return *(long*)&a;
	}

	public static unsafe ulong DoubleToUInt64Bits(double a)
		{
		return (ulong)*(long*)&a;
	}

	public static unsafe double Int64BitsToDouble(long a)
		{
		return *(double*)&a;
	}

	public static unsafe double UInt64BitsToDouble(ulong a)
		{
		return *(double*)&a;
	}

}
