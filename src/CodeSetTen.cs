/// <summary>
/// Groups eighteen integer codes as named constants and holds nothing else.
/// </summary>
internal class CodeSetTen
{
    /// <summary>
    /// Lowest of the eighteen; Code03 is greater than both Code02 and Code04, so values rise and
    /// fall across the names.
    /// </summary>
    public const int Code01 = 536870912;
    public const int Code02 = 536904193;
    public const int Code03 = 536936962;
    public const int Code04 = 536888572;
    public const int Code05 = 536872189;
    public const int Code06 = 536921324;
    public const int Code07 = 536954088;
    public const int Code08 = 536888327;
    public const int Code09 = 536921316;
    public const int Code10 = 536871941;
    public const int Code11 = 536888574;
    public const int Code12 = 536888326;
    public const int Code13 = 536871939;
    public const int Code14 = 536954080;
    public const int Code15 = 536871938;
    public const int Code16 = 536871937;
    public const int Code17 = 536871940;
    public const int Code18 = 536888833;
    /// <summary>
    /// An instance has no state of its own to offer.
    /// </summary>
    public CodeSetTen() {}
}
