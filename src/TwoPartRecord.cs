/*
 * Pack = 1 puts SecondEntry right after FirstEntry, with no padding between them.
 */
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct TwoPartRecord
{
    public Position FirstEntry;

    public Corner SecondEntry;
}
