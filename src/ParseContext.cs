/*
 * 32-byte record with Kind at offset 0 and Info at offset 4, followed by Keyboard, Mouse and Hid
 * views that share the bytes from offset 8.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 32)]
internal struct ParseContext
{
  [FieldOffset(0)]
  public int Kind;
  [FieldOffset(4)]
  public DeviceKind Info;
  [FieldOffset(8)]
  public TimestampedRecord Keyboard;
  [FieldOffset(8)]
  public StateSnapshot Mouse;
  [FieldOffset(8)]
  public PackedStateBlock Hid;
}
