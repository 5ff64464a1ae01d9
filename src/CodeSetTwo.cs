/// <summary>
/// Names twenty integer codes as compile-time constants; any use is replaced by the value itself
/// when compiled, so nothing here runs.
/// </summary>
internal class CodeSetTwo
{
    /// <summary>
    /// Lowest value of the twenty; Code03 exceeds Code04, so the numbering does not follow value.
    /// </summary>
    public const int Code01 = 419430400;
    public const int Code02 = 419463681;
    public const int Code03 = 419496450;
    public const int Code04 = 419431426;
    public const int Code05 = 419431429;
    public const int Code06 = 419480804;
    public const int Code07 = 419447816;
    public const int Code08 = 419513568;
    public const int Code09 = 419447815;
    public const int Code10 = 419431677;
    public const int Code11 = 419431428;
    public const int Code12 = 419513576;
    public const int Code13 = 419431425;
    public const int Code14 = 419447814;
    public const int Code15 = 419447817;
    public const int Code16 = 419480812;
    public const int Code17 = 419448060;
    public const int Code18 = 419448062;
    public const int Code19 = 419431427;
    public const int Code20 = 419448321;
    public CodeSetTwo() {}
}
