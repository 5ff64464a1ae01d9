/// <summary>
/// Holds a native-sized length and offset together with a 32-bit flags word.
/// </summary>
internal struct SizeInfo {
	public nuint Length;
	public uint Flags;
	public nint Offset;
};
