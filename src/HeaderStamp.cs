using System;

/// <summary>
/// Backed by short, so each button is one bit of a 16-bit word.
/// </summary>
[Flags]
internal enum HeaderStamp : short
{
  DPadUp = 1,
  DPadDown = 2,
  DPadLeft = 4,
  DPadRight = 8,
  Start = 16, // 0x0010
  Back = 32, // 0x0020
  LeftThumb = 64, // 0x0040
  RightThumb = 128, // 0x0080
  LeftShoulder = 256, // 0x0100
  RightShoulder = 512, // 0x0200
  Guide = 1024, // 0x0400
  A = 4096, // 0x1000
  B = 8192, // 0x2000
  X = 16384, // 0x4000
  /// <summary>
  /// 0x8000 is the sign bit of a short, so it must be written as -32768.
  /// </summary>
  Y = -32768, // 0x8000
  None = 0,
}
