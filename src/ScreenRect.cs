/// <summary>
/// Rectangle given by its four edges, with Bottom stored as a native-sized integer.
/// </summary>
internal struct ScreenRect {
	public int Left;
	public int Top;
	public int Right;
	public nint Bottom;
};
