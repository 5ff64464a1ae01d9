/// <summary>
/// Tessellation primitive kinds, with Undefined as zero for a default value.
/// </summary>
internal enum TessellationPrimitive : int {
	Undefined = 0,
	Isoline = 1,
	Triangle = 2,
	Quad = 3,
};
