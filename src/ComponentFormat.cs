/// <summary>
/// Names the numeric type of a value component, with Unknown as zero so a default value reads as
/// unknown.
/// </summary>
internal enum ComponentFormat : int {
	Unknown = 0,
	UInt32 = 1,
	SInt32 = 2,
	Float32 = 3,
};
