/// <summary>
/// Pairs two int bounds, Start and End, with constants spanning all ints.
/// </summary>
internal struct IntRange {
    public int Start;

    public int End;

    public const int MinValue = int.MinValue;

    public const int MaxValue = int.MaxValue;
}
