/// <summary>
/// Lists nineteen int codes in block 0x18; each is 0x18000000 plus a low 24-bit part, with Code01
/// as the bare base.
/// </summary>
internal class StatusBlock18
{
    public const int Code01 = 0x18000000; // 402653184
    public const int Code02 = 0x18008201; // 402686465
    public const int Code03 = 0x18010202; // 402719234
    public const int Code04 = 0x18000405; // 402654213
    /// <summary>
    /// Worked example: 0x180144E8 = 402653184 + 83176 = 402736360, which is the decimal in the
    /// trailing comment.
    /// </summary>
    public const int Code05 = 0x180144E8; // 402736360
    public const int Code06 = 0x180044FE; // 402670846
    public const int Code07 = 0x180004FD; // 402654461
    public const int Code08 = 0x18004408; // 402670600
    public const int Code09 = 0x180144E0; // 402736352
    public const int Code10 = 0x18000404; // 402654212
    public const int Code11 = 0x18004407; // 402670599
    public const int Code12 = 0x18004409; // 402670601
    public const int Code13 = 0x18000401; // 402654209
    public const int Code14 = 0x1800C4EC; // 402703596
    public const int Code15 = 0x18000402; // 402654210
    public const int Code16 = 0x18000406; // 402654214
    public const int Code17 = 0x18000403; // 402654211
    public const int Code18 = 0x1800C4E4; // 402703588
    public const int Code19 = 0x180044FC; // 402670844
}
