/// <summary>
/// Gathers sixteen integer codes as constants; nothing here computes or stores anything at run
/// time.
/// </summary>
internal class CodeSetFive
{
    /// <summary>
    /// Smallest of the sixteen values; Code02 is larger than Code03, so names give no numeric
    /// order.
    /// </summary>
    public const int Code01 = 637534208;
    public const int Code02 = 637633027;
    public const int Code03 = 637600258;
    public const int Code04 = 637682182;
    public const int Code05 = 637714949;
    public const int Code06 = 637747716;
    public const int Code07 = 637567489;
    public const int Code08 = 637551868;
    public const int Code09 = 637535236;
    public const int Code10 = 637551621;
    public const int Code11 = 637535235;
    public const int Code12 = 637535234;
    public const int Code13 = 637535233;
    public const int Code14 = 637551870;
    public const int Code15 = 637535485;
    public const int Code16 = 637552129;
    public CodeSetFive() {}
}
