using System;
using System.Runtime.InteropServices;

/// <summary>
/// Internal class: Native utility methods.
/// </summary>
internal static class NativeStringReader {

    #region Methods

    public static string ReadNativeString(IntPtr ptr, int len) {

        // len counts bytes, not characters; zero or negative yields null rather than an empty
        // string.
        if(len <= 0) return null;

        // check to see if the extra null character is already there
        if(len >= 2 && Marshal.ReadByte(ptr, len - 1) == 0) {
            // Two zero bytes at the end form a UTF-16 terminator, so the string can be read in
            // place.
            if(Marshal.ReadByte(ptr, len - 2) == 0) {
                return Marshal.PtrToStringUni(ptr);
            }
        }

        // ok, we didn't find a null character at the end, so we have to copy the string
        // ourselves and add the null.  
        IntPtr ptrWithNull = Marshal.AllocHGlobal(len + 2); // Marshal.PtrToStringUni() includes a terminating '\0' character, so add length 2
        Rewired.Utils.NativeTools.CopyMemory(ptr, ptrWithNull, 0, 0, len, true);
        // The terminator goes at byte offset len: len 6 (three characters) fills bytes 6 and 7 of
        // the 8-byte buffer.
        Marshal.WriteInt16(ptrWithNull, len, (short)0);
        string str = Marshal.PtrToStringUni(ptrWithNull);
        Marshal.FreeHGlobal(ptrWithNull);
        return str;
    }

    #endregion
}
