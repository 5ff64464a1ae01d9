/*
 * Reads a UTF-16 string of a known byte length from native memory, adding a terminator when the
 * bytes end without one.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

internal static class NativeStrings
{
	public static string ReadNativeString(IntPtr pointer, int byteLength)
	{
		if (byteLength <= 0)
		{
			return null;
		}
		// Two zero bytes at the end already form a UTF-16 terminator, so the text can be read in
		// place.
		if (byteLength >= 2 && Marshal.ReadByte(pointer, byteLength - 1) == 0 && Marshal.ReadByte(pointer, byteLength - 2) == 0)
		{
			return Marshal.PtrToStringUni(pointer);
		}
		// For 6 bytes with no terminator, the buffer is 8 bytes and a 16-bit zero is written at
		// offset 6; the buffer is freed after reading.
		IntPtr intPtr = Marshal.AllocHGlobal(byteLength + 2);
		Rewired.Utils.NativeTools.CopyMemory(pointer, intPtr, 0, 0, byteLength, true);
		Marshal.WriteInt16(intPtr, byteLength, 0);
		string result = Marshal.PtrToStringUni(intPtr);
		Marshal.FreeHGlobal(intPtr);
		return result;
	}
}
