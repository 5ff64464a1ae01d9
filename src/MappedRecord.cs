/*
 * Sequential interop record of three ints followed by two nested records; UnionOverlay places it
 * at offset 8.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct MappedRecord
{
    public int Id;
    public int Size;
    public int Offset;
    public RecordHeader Header;
    public SecondaryRecord Secondary;
}
