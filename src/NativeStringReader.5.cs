/*
 * Reads a UTF-16 string of a given byte length from unmanaged memory, adding a terminator when the
 * data lacks one.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils;

#pragma warning disable 1591

internal static class NativeStringReader
{
    public static string ReadUnicodeString(IntPtr source, int byteLength)
    {
        if (byteLength <= 0) return null;

        // The last two bytes already form a 16-bit null, so the source can be read in place.
        if (byteLength >= 2 &&
            Marshal.ReadByte(source, byteLength - 1) == 0 &&
            Marshal.ReadByte(source, byteLength - 2) == 0)
        {
            return Marshal.PtrToStringUni(source);
        }

        // For example, 6 bytes get an 8-byte buffer with the zero written at offsets 6 and 7. The
        // buffer can be freed right away because PtrToStringUni copies into a managed string.
        IntPtr buffer = Marshal.AllocHGlobal(byteLength + 2);
        NativeTools.CopyMemory(source, buffer, 0, 0, byteLength, true);
        Marshal.WriteInt16(buffer, byteLength, (short)0);
        string result = Marshal.PtrToStringUni(buffer);
        Marshal.FreeHGlobal(buffer);
        return result;
    }
}

#pragma warning restore 1591
