/// <summary>
/// Viewport offset and size, plus a minimum and maximum value range.
/// </summary>
internal struct ViewportBounds {
	public int OffsetX;
	public int OffsetY;
	public int Width;
	public int Height;
	public int MinValue;
	public int MaxValue;
};
