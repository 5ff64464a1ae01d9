/*
 * Sequential native layout with a HandleRecord header followed by a PayloadBlock.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct CompositeRecord
{
    public HandleRecord Header;
    public PayloadBlock Payload;
}
