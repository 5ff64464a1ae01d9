/// <summary>
/// Partitioning modes; Undefined is zero, so unset values read as Undefined.
/// </summary>
internal enum TessellatorPartitioning : int {
	Undefined = 0,
	Integer = 1,
	PowerOfTwo = 2,
	FractionalOdd = 3,
	FractionalEven = 4,
}
