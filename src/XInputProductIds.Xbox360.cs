/// <summary>
/// Lists twenty-five int codes in block 0x0D; each is 0x0D000000 plus a low 24-bit part, Code01 is
/// the base, and Code25 ends with 0x004601.
/// </summary>
internal class StatusBlock0D
{
    public const int Code01 = 0x0D000000; // 218103808
    public const int Code02 = 0x0D010202; // 218169858
    public const int Code03 = 0x0D024203; // 218251779
    public const int Code04 = 0x0D008201; // 218137089
    public const int Code05 = 0x0D0144E8; // 218186984
    public const int Code06 = 0x0D00C4EC; // 218154220
    public const int Code07 = 0x0D0044FC; // 218121468
    public const int Code08 = 0x0D004409; // 218121225
    public const int Code09 = 0x0D000401; // 218104833
    public const int Code10 = 0x0D000404; // 218104836
    public const int Code11 = 0x0D0004FD; // 218105085
    public const int Code12 = 0x0D0144E0; // 218186976
    /// <summary>
    /// Code13 and Code24 use 0x0244E4 and 0x0244EC; for Code13, 218103808 + 148708 = 218252516.
    /// </summary>
    public const int Code13 = 0x0D0244E4; // 218252516
    public const int Code14 = 0x0D000406; // 218104838
    /// <summary>
    /// 0x00440A and 0x00440B (Code15, Code19) join 0x004408 and 0x004409 (Code16, Code08), so this
    /// block covers 0x004408 through 0x00440B.
    /// </summary>
    public const int Code15 = 0x0D00440A; // 218121226
    public const int Code16 = 0x0D004408; // 218121224
    public const int Code17 = 0x0D000403; // 218104835
    public const int Code18 = 0x0D000407; // 218104839
    public const int Code19 = 0x0D00440B; // 218121227
    public const int Code20 = 0x0D000405; // 218104837
    public const int Code21 = 0x0D00C4E4; // 218154212
    public const int Code22 = 0x0D0044FE; // 218121470
    public const int Code23 = 0x0D000402; // 218104834
    public const int Code24 = 0x0D0244EC; // 218252524
    public const int Code25 = 0x0D004601; // 218121729
}
