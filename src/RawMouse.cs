/*
 * Raw mouse report with id, payload union, timestamp, X/Y deltas and extra info.
 */
using System.Runtime.InteropServices;

internal struct RawMouse
{
    public short ReportId;
    public RawMouse.ValueUnion Payload;
    public uint Timestamp;
    public int DeltaX;
    public int DeltaY;
    public uint ExtraInformation;

    /// <summary>
    /// Low covers bytes 0–1 and High bytes 2–3 of Whole; on little-endian, Whole 0x00020001 gives
    /// Low 1 and High 2.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct ValueUnion
    {
        [FieldOffset(0)]
        public int Whole;
        [FieldOffset(0)]
        public short Low;
        [FieldOffset(2)]
        public short High;
    }
}
