/*
 * Two ints laid out in declared order, with First at offset 0 and Second at offset 4.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct IntPair {
    public int First;
    public int Second;
}
