/// <summary>
/// Holds sixteen named integer codes and nothing else, read through the type name with no instance
/// state involved.
/// </summary>
internal class CodeSetEight
{
    /// <summary>
    /// Code01 is the smallest value in this set, and name order is not value order: Code02 exceeds
    /// Code03.
    /// </summary>
    public const int Code01 = 603979776;
    public const int Code02 = 604193284;
    public const int Code03 = 604127750;
    public const int Code04 = 604078595;
    public const int Code05 = 604160517;
    public const int Code06 = 604013057;
    public const int Code07 = 604045826;
    public const int Code08 = 603980802;
    public const int Code09 = 603997436;
    public const int Code10 = 603980801;
    public const int Code11 = 603997189;
    public const int Code12 = 603980803;
    public const int Code13 = 603997438;
    public const int Code14 = 603980804;
    public const int Code15 = 603981053;
    public const int Code16 = 603997697;
    public CodeSetEight() {}
}
