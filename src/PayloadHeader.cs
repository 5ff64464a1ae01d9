/*
 * A sequential-layout header that pairs an integer size with a PayloadBody.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct PayloadHeader
{
    public int Size;
    public PayloadBody Body;
}
