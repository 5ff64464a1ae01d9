/// <summary>
/// Byte-sized event kind codes; the numbering jumps from eight to eleven, then to nineteen.
/// </summary>
internal enum InputEventKind : byte {
	Kind1 = 1,
	Kind2 = 2,
	Kind3 = 3,
	Kind4 = 4,
	Kind5 = 5,
	Kind6 = 6,
	Kind7 = 7,
	Kind8 = 8,
	Kind11 = 11,
	Kind19 = 19
}
