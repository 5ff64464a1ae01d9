/*
 * Holds a signed integer as wide as a native pointer, with the width chosen once from IntPtr.Size;
 * 64-bit processes use only value64, others only value32.
 */
using System;

internal struct PointerSizedValue
{
	private int value32;

	private long value64;

	private static readonly bool is64Bit;

	public static readonly int PointerSize;

	static PointerSizedValue()
	{
		is64Bit = IntPtr.Size == 8;
		PointerSize = (is64Bit ? 8 : 4);
	}

	/// <summary>
	/// Reads 8 or 4 bytes starting at offset x, in the machine's byte order.
	/// </summary>
	public static PointerSizedValue FromBytes(byte[] w, int x)
	{
		PointerSizedValue result = default(PointerSizedValue);
		if (is64Bit)
		{
			result.value64 = BitConverter.ToInt64(w, x);
		}
		else
		{
			result.value32 = BitConverter.ToInt32(w, x);
		}
		return result;
	}

	/// <summary>
	/// In 64-bit processes the high half is dropped, so 0x1_0000_0005 becomes 5.
	/// </summary>
	public static explicit operator int(PointerSizedValue w)
	{
		if (is64Bit)
		{
			return (int)w.value64;
		}
		return w.value32;
	}

	public static explicit operator long(PointerSizedValue w)
	{
		if (is64Bit)
		{
			return w.value64;
		}
		return w.value32;
	}

	public override string ToString()
	{
		if (is64Bit)
		{
			return value64.ToString();
		}
		return value32.ToString();
	}
}
