/// <summary>
/// Four integer bounds giving the minimum and maximum on both the X and Y axes.
/// </summary>
internal struct Extents {
    public int MinX;
    public int MinY;
    public int MaxX;
    public int MaxY;
}
