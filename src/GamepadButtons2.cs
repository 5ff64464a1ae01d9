/// <summary>
/// Bit flags packed into a 16-bit short. Y takes the sign bit, so it reads as -32768, and no member
/// uses bit 2048.
/// </summary>
[System.FlagsAttribute]
internal enum GamepadButtons2 : short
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
