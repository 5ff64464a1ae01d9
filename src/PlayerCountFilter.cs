/// <summary>
/// Any is 255; One is 0, so Two through Four are 1 to 3.
/// </summary>
internal enum PlayerCountFilter : byte
{
	Any = byte.MaxValue,
	One = 0,
	Two,
	Three,
	Four
}
