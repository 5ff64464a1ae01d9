/*
 * Sequential layout keeps the declared field order for interop; Owner is pointer-sized.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct HeaderInfo
{
    public short MajorVersion;

    public short MinorVersion;

    public int Flags;

    public nint Owner;
}
