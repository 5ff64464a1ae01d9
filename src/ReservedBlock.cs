/// <summary>
/// One to Four map to 0 to 3, which is count minus one, while Any takes the byte maximum of 255.
/// </summary>
internal enum ReservedBlock : byte {
	Any = 255,
	One = 0,
	Two = 1,
	Three = 2,
	Four = 3,
};
