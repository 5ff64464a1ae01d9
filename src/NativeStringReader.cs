/*
 * Turns a native UTF-16 buffer of known byte length into a managed string, adding a terminator
 * when the buffer lacks one.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils;

internal static class NativeStringReader
{
	public static string ReadUnicodeString(IntPtr source, int byteLength)
	{
		if (byteLength <= 0)
		{
			return null;
		}
		IntPtr intPtr = IntPtr.Zero;
		// Two trailing zero bytes mean the buffer already ends in a null character, so it is read
		// in place.
		if (byteLength > 1 && Marshal.ReadByte(source, byteLength - 1) == 0 && Marshal.ReadByte(source, byteLength - 2) == 0)
		{
			return Marshal.PtrToStringUni(source);
		}
		// For 6 bytes without a terminator, an 8-byte block is filled and a 16-bit zero is written
		// at offset 6.
		intPtr = Marshal.AllocHGlobal(byteLength + 2);
		NativeTools.CopyMemory(source, intPtr, 0, 0, byteLength, true);
		Marshal.WriteInt16(intPtr, byteLength, 0);
		string result = Marshal.PtrToStringUni(intPtr);
		Marshal.FreeHGlobal(intPtr);
		return result;
	}
}
