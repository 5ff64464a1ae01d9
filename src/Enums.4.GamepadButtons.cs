using System;


/// <summary>
/// Backed by short, so Y takes the sign bit 0x8000 and reads as -32768; the 2048 bit is unused.
/// </summary>
[Flags]
internal enum GamepadButtons : short
{
    DPadUp = 1,
    DPadDown = 2,
    DPadLeft = 4,
    DPadRight = 8,
    Start = 16,
    Back = 32,
    LeftThumb = 64,
    RightThumb = 128,
    LeftShoulder = 256,
    RightShoulder = 512,
    Guide = 1024,
    A = 4096,
    B = 8192,
    X = 16384,
    Y = -32768,
    None = 0
}
