/*
 * Packed 16-byte keyboard record: make code, scan-code flags, reserved word, virtual key, key
 * state and extra info.
 */
using Rewired.Libraries.SharpDX.RawInput;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct WordArrayView
{
  public short MakeCode;
  public ScanCodeFlags Flags;
  public short Reserved;
  public short VirtualKey;
  public KeyState State;
  public int ExtraInfo;
}
