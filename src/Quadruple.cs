/// <summary>
/// Four integer edges: left, top, right and bottom.
/// </summary>
internal struct Quadruple
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
