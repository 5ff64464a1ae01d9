using System;

internal struct HeaderLayout
{
    public ushort MajorVersion; // 2 bytes
    public ushort MinorVersion; // 2 bytes
    public int PayloadLength; // 4 bytes
    public IntPtr BaseAddress; // 4/8 bytes depending on arch

    public static int HeaderSize
    {
        get
        {
            // Example: 8 plus IntPtr.Size gives 12 bytes on 32-bit and 16 bytes on 64-bit.
            return
                8 // MajorVersion, MinorVersion, and PayloadLength
                + IntPtr.Size; // ignoring empty padding
        }
    }
}
