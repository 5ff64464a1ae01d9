using System;
using System.Runtime.InteropServices;
using Rewired.Utils;

/// <summary>
/// size is in bytes; UTF-16 needs 2 bytes per character.
/// </summary>
internal static class NativeStringReader
{
    // reads a Unicode string from unmanaged memory at the specified byte size (or length if null terminated)
    public static string ReadNativeString(nint pointer, int size)
    {
        // Zero or negative size yields null, not an empty string.
        if (size <= 0) return null;

        // check if the string is null-terminated
        if (size >= 2)
        {
            // Runs at most once: it either returns or breaks, acting as an if.
            while (Marshal.ReadByte(pointer, size - 1) == 0)
            {
                // see if we have two nulls in a row at the end of the buffer
                if (Marshal.ReadByte(pointer, size - 2) == 0)
                {
                    // previous byte is also null so string was already null terminated
                    return Marshal.PtrToStringUni(pointer); // read a null-terminated string from buffer
                }
                break;
            }
        }
        // copy to a new buffer and write a null character on the end, then marshal as a null-terminated string
        nint ptr = Marshal.AllocHGlobal(size + 2);
        NativeTools.CopyMemory(pointer, ptr, 0, 0, size, true);
        Marshal.WriteInt16(ptr, size, 0);
        string result = Marshal.PtrToStringUni(ptr);
        // Freed after marshalling, since PtrToStringUni copies into a managed string.
        Marshal.FreeHGlobal(ptr);
        return result;
    }
}
