/// <summary>
/// Position made of integer X and Y values together with a BoundsInfo anchor.
/// </summary>
internal struct Placement {
    public BoundsInfo Anchor;
    public int X;
    public int Y;
}
