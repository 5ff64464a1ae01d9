/*
 * Sequential structs that mirror native memory layouts for marshaling. Field order and packing set
 * each byte offset, so reordering fields changes the layout.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct PacketHeader {
    public ushort FirstWord;
    public ushort SecondWord;
    public int Length;
    public IntPtr Handle;

    /// <summary>
    /// Two 2-byte words plus a 4-byte int make 8 bytes before Handle, so the size is 12 on 32-bit
    /// and 16 on 64-bit. Handle sits at offset 8, which is aligned on both, so no padding is added.
    /// </summary>
    public static int HeaderSize {
        get { return 8 + IntPtr.Size; }
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct ShortHeader {
    public short FirstWord;
    public short SecondWord;
    public int Length;
    public IntPtr Handle;
}

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct UShortPair {
    public ushort First;
    public ushort Second;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RawInputHeader {
    public ButtonInfo HeaderType;
    public int DataSize;
    public int DeviceHandle;
}

[StructLayout(LayoutKind.Sequential)]
internal struct ReportEntry {
    public int ReportId;
    public ReportBuffer ReportData;
}

[StructLayout(LayoutKind.Sequential)]
internal struct WindowMessageInfo {
    public int X;
    public int Y;
    public int Value;
    public RegistrationResult ExtraData;
}
