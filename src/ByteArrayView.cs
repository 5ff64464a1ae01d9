/*
 * Packed 24-byte record holding a type code, a four-byte value union, mouse data, an X/Y position
 * and extra info.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24)]
internal struct ByteArrayView
{
  public short Type;
  public ByteArrayView.InputValueUnion Data;
  public uint MouseData;
  public int PositionX;
  public int PositionY;
  public uint ExtraInfo;

  /// <summary>
  /// Whole overlaps Low (bytes 0–1) and High (bytes 2–3).
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 4)]
  internal struct InputValueUnion
  {
    [FieldOffset(0)]
    public int Whole;
    [FieldOffset(0)]
    public short Low;
    [FieldOffset(2)]
    public short High;
  }
}
