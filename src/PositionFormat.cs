/// <summary>
/// Flags: bits 1 and 2 plus 16, 32 and 64 combine with OR; no member takes 4 or 8.
/// </summary>
[System.FlagsAttribute]
internal enum PositionFormat : int
{
	ObjectIds = 1,

	ObjectOffsets = 2,

	Cartesian = 16,

	Polar = 32,

	Spherical = 64,

	None = 0
}
