/// <summary>
/// Keeps sixteen integer codes together as named constants, with nothing computed at run time.
/// </summary>
internal class CodeSetSeven
{
    /// <summary>
    /// Lowest value of the set; Code02 is greater than Code03, so do not infer order from the
    /// names.
    /// </summary>
    public const int Code01 = 620756992;
    public const int Code02 = 620937733;
    public const int Code03 = 620855811;
    public const int Code04 = 620970500;
    public const int Code05 = 620823042;
    public const int Code06 = 620790273;
    public const int Code07 = 620904966;
    public const int Code08 = 620774652;
    public const int Code09 = 620758020;
    public const int Code10 = 620758269;
    public const int Code11 = 620758018;
    public const int Code12 = 620774405;
    public const int Code13 = 620758019;
    public const int Code14 = 620774654;
    public const int Code15 = 620758017;
    public const int Code16 = 620774913;
    public CodeSetSeven() {}
}
