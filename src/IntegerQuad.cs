/// <summary>
/// Four integer edges (left, top, right and bottom), with no ordering enforced between them.
/// </summary>
internal struct IntegerQuad {
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
