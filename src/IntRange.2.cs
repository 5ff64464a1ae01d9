/// <summary>
/// Holds a Start and End int pair; limits span int's full range.
/// </summary>
internal struct IntRange
{
    public int Start;
    public int End;
    public const int MinLimit = -2147483648;
    public const int MaxLimit = 2147483647;
}
