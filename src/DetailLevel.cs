/// <summary>
/// Byte-sized detail levels ordered from Empty at zero up to Full.
/// </summary>
internal enum DetailLevel : byte {
	Empty = 0,
	Low = 1,
	Medium = 2,
	Full = 3,
}
