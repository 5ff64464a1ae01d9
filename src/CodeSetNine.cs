/// <summary>
/// Collects twenty-one integer codes under one name; the class has no fields beyond these constants
/// and no behaviour.
/// </summary>
internal class CodeSetNine
{
    /// <summary>
    /// Lowest value here; Code03 exceeds Code04, so the numbering in names does not track the
    /// numbers.
    /// </summary>
    public const int Code01 = 570425344;
    public const int Code02 = 570458625;
    public const int Code03 = 570491394;
    public const int Code04 = 570426372;
    public const int Code05 = 570426370;
    public const int Code06 = 570426621;
    public const int Code07 = 570508520;
    public const int Code08 = 570426369;
    public const int Code09 = 570426373;
    public const int Code10 = 570475756;
    public const int Code11 = 570443006;
    public const int Code12 = 570934500;
    public const int Code13 = 570475748;
    public const int Code14 = 570442758;
    public const int Code15 = 570508512;
    public const int Code16 = 570934496;
    public const int Code17 = 570443004;
    public const int Code18 = 570426371;
    public const int Code19 = 570934508;
    public const int Code20 = 570934504;
    public const int Code21 = 570443265;
    public CodeSetNine() {}
}
