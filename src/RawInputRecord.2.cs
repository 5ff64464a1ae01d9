using System;
using System.Runtime.InteropServices;

/// <summary>
/// Sequential layout so the fields map directly onto native memory; reordering them breaks
/// marshaling.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RawInputRecord
{
    internal int Identifier;
    public int Size;
    public int Offset;
    public RawInputDeviceKind Kind;
}
