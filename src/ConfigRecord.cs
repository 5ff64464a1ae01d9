/*
 * Sequential interop record of four int-sized fields in declared order.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct ConfigRecord
{
    internal int Flags;
    public int Index;
    public int Count;
    public SourceKind Mode;
}
