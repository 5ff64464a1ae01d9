/*
 * Sequential struct of four ints whose declared order is kept in memory.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct SizeRecord
{
    public int Index;

    public int Offset;

    public int Extent;

    public int Stride;
}
