/*
 * Wraps a 4-byte integer laid out like a Win32 BOOL for native calls, converting implicitly to and
 * from bool, where zero means false and any nonzero value means true.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size= 4)]
internal struct Win32Bool : IEquatable<Win32Bool>
{
	private int value;

	// constructor
	public Win32Bool(bool boolValue)
	{
		value = ( boolValue ? 1 : 0 );
	}

	// comparer methods
	public bool Equals(Win32Bool other)
	{
		// Compares the raw integers, so stored values 1 and 2 are unequal even though both convert
		// to true.
		return value == other.value;
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
		{
			return false;
		}
		return (obj is Win32Bool) && Equals((Win32Bool) obj);
	}

	public override int GetHashCode()
	{
		return value;
	}

	// operator overloaders
	public static bool operator== (Win32Bool left, Win32Bool right)
	{
		return left.Equals(right);
	}

	public static bool operator!= (Win32Bool left, Win32Bool right)
	{
		return !left.Equals(right);
	}

	public static implicit operator bool(Win32Bool booleanValue)
	{
		return  ! (booleanValue.value == 0);
	}

	public static implicit operator Win32Bool(bool boolValue)
	{
		return new Win32Bool(boolValue);
	}

	// string converter methods
	public override string ToString()
	{
		// Any nonzero value prints as True.
		return string.Format("{0}", ! (value == 0));
	}
}
