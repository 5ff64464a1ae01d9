using System;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming

using Rewired.Interfaces;
using Rewired.Utils.Libraries.TinyJson;
using Rewired.Utils.Classes.Utility;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct XInputVibration {
    public ushort UsagePage;
    public ushort Usage;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeRawDeviceInfo {
    public ushort Major;
    public ushort Minor;
    public int Length;
    public IntPtr Handle;

    public static int HeaderSize {
        // Two ushorts plus an int take 8 bytes, then the handle follows. That makes the header 16
        // bytes on 64-bit and 12 bytes on 32-bit.
        get { return 8 + IntPtr.Size; }
    }
}

internal static class NativeStringReader {
    public static string ReadUnicodeString(IntPtr p, int sizeBytes) {
        IntPtr p2;
        // A zero or negative size gives null, not an empty string.
        if(sizeBytes <= 0) return null;
        // The string is read in place only when it already ends in two zero bytes, so
        // PtrToStringUni stops inside the given block.
        if(sizeBytes < 2 || Marshal.ReadByte(p, sizeBytes - 1) != 0 || Marshal.ReadByte(p, sizeBytes - 2) != 0) {
            // Null-term is only one or missing; add another to make double-null-term
            p2 = Marshal.AllocHGlobal(sizeBytes + 2);
            Rewired.Utils.NativeTools.CopyMemory(p, p2, 0, 0, sizeBytes, true);
            // Writes the two extra zero bytes just past the copied data, inside the sizeBytes + 2
            // allocation.
            Marshal.WriteInt16(p2, sizeBytes, 0);
            string s = Marshal.PtrToStringUni(p2);
            Marshal.FreeHGlobal(p2);
            return s;
        }
        // String already ends with a double null-term. Marshal function will stop at end of string so just do it.
        return Marshal.PtrToStringUni(p);
    }
}
