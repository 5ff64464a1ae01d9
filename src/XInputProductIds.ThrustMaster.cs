/// <summary>
/// Lists twenty int codes in block 0x1A; each is 0x1A000000 plus a low 24-bit part, and Code01 is
/// the base.
/// </summary>
internal class StatusBlock1A
{
    public const int Code01 = 0x1A000000; // 436207616
    public const int Code02 = 0x1A010202; // 436273666
    public const int Code03 = 0x1A008201; // 436240897
    public const int Code04 = 0x1A0044FE; // 436225278
    public const int Code05 = 0x1A0004FD; // 436208893
    public const int Code06 = 0x1A004408; // 436225032
    public const int Code07 = 0x1A00C4E4; // 436258020
    public const int Code08 = 0x1A004409; // 436225033
    public const int Code09 = 0x1A004406; // 436225030
    public const int Code10 = 0x1A0044FC; // 436225276
    public const int Code11 = 0x1A00C4EC; // 436258028
    public const int Code12 = 0x1A000404; // 436208644
    public const int Code13 = 0x1A000403; // 436208643
    public const int Code14 = 0x1A004407; // 436225031
    /// <summary>
    /// 0x1A0144E8 = 436207616 + 83176 = 436290792.
    /// </summary>
    public const int Code15 = 0x1A0144E8; // 436290792
    public const int Code16 = 0x1A000405; // 436208645
    public const int Code17 = 0x1A000402; // 436208642
    public const int Code18 = 0x1A0144E0; // 436290784
    public const int Code19 = 0x1A000401; // 436208641
    /// <summary>
    /// The low part 0x004601 also appears in most of the other blocks, always as a single constant.
    /// </summary>
    public const int Code20 = 0x1A004601; // 436225537
}
