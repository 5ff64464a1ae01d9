using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;

internal static class UnicodeStringReader
{
	public static string ReadUnicodeString(IntPtr pointer, int length)
	{
		if (length <= 0)
		{
			return null;
		}
		// Length is in bytes. Text already ending in a 16-bit zero is read in place. Other text is
		// copied and a terminator is written after it.
		if (length >= 2 && Marshal.ReadByte(pointer, length - 1) == 0 && Marshal.ReadByte(pointer, length - 2) == 0)
		{
			return Marshal.PtrToStringUni(pointer);
		}
		IntPtr intPtr = Marshal.AllocHGlobal(length + 2);
		NativeTools.CopyMemory(pointer, intPtr, 0, 0, length, true);
		Marshal.WriteInt16(intPtr, length, 0);
		string result = Marshal.PtrToStringUni(intPtr);
		Marshal.FreeHGlobal(intPtr);
		return result;
	}
}
