/// <summary>
/// Combinable window mode bits 1 to 16; no member is zero, so a value with no bits set matches no
/// name.
/// </summary>
[System.FlagsAttribute]
internal enum WindowFlags : int
{
	Exclusive = 1,

	NonExclusive = 2,

	Foreground = 4,

	Background = 8,

	NoWinKey = 16
}
