/*
 * Explicit layout puts all three views at offset 0, so they share the same bytes and writing one
 * overwrites the others.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
internal struct PayloadUnion {
    [FieldOffset(0)]
    public ByteBlock AsByteBlock;
    [FieldOffset(0)]
    public RawKeyboardData Keyboard;
    [FieldOffset(0)]
    public HeaderBlock AsHeader;
}
