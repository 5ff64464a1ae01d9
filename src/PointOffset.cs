/// <summary>
/// Pair of integer X and Y offsets.
/// </summary>
internal struct PointOffset
{
    public int XOffset;
    public int YOffset;
}
