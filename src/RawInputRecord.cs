/*
 * Pairs a short code and subcode with an int value and a pointer-sized context.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct RawInputRecord
{
    public short Code;
    public short Subcode;
    public int Value;
    public IntPtr Context;
}
