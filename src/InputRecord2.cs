/*
 * Pack = 2 aligns each field to at most two bytes, keeping the padding between the mixed-size
 * fields small.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct InputRecord2 {
    public CommandCode Header;
    public char Character;
    public CapabilityFlags Flags;
    public MouseData Payload;
    public byte Checksum;
}
