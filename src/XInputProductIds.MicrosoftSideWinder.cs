/// <summary>
/// Lists twenty-six int codes in block 0x29, each 0x29000000 plus a low 24-bit part. The names
/// Code01 to Code26 each occur once, but after Code12 they are declared out of numeric order.
/// </summary>
internal class StatusBlock29
{
    public const int Code01 = 0x29000000; // 687865856
    public const int Code02 = 0x29010202; // 687931906
    /// <summary>
    /// Code03 adds low part 0x038204: 687865856 + 229892 = 688095748.
    /// </summary>
    public const int Code03 = 0x29038204; // 688095748
    public const int Code04 = 0x29008201; // 687899137
    public const int Code05 = 0x29020203; // 687997443
    /// <summary>
    /// 0x03C4E0 here and 0x03C4E8 in Code19 are the largest low parts in this block.
    /// </summary>
    public const int Code06 = 0x2903C4E0; // 688112864
    public const int Code07 = 0x29000405; // 687866885
    public const int Code08 = 0x290144E0; // 687949024
    public const int Code09 = 0x29000406; // 687866886
    public const int Code10 = 0x29000404; // 687866884
    public const int Code11 = 0x290004FD; // 687867133
    public const int Code12 = 0x290044FC; // 687883516
    public const int Code15 = 0x29000403; // 687866883
    public const int Code14 = 0x290244EC; // 688014572
    public const int Code20 = 0x29000402; // 687866882
    public const int Code21 = 0x29000401; // 687866881
    public const int Code24 = 0x290144E8; // 687949032
    public const int Code25 = 0x290244E4; // 688014564
    public const int Code26 = 0x29004601; // 687883777
    public const int Code19 = 0x2903C4E8; // 688112872
    public const int Code17 = 0x29004408; // 687883272
    public const int Code13 = 0x29004407; // 687883271
    public const int Code16 = 0x2900C4EC; // 687916268
    public const int Code23 = 0x29004409; // 687883273
    public const int Code18 = 0x2900C4E4; // 687916260
    public const int Code22 = 0x290044FE; // 687883518
}
