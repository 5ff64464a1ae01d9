/// <summary>
/// Lists twenty int codes in block 0x19; each is 0x19000000 plus a low 24-bit part, with Code01 as
/// the base.
/// </summary>
internal class StatusBlock19
{
    public const int Code01 = 0x19000000; // 419430400
    public const int Code02 = 0x19008201; // 419463681
    public const int Code03 = 0x19010202; // 419496450
    public const int Code04 = 0x19000402; // 419431426
    public const int Code05 = 0x19000405; // 419431429
    /// <summary>
    /// 0x1900C4E4 = 419430400 + 50404 = 419480804.
    /// </summary>
    public const int Code06 = 0x1900C4E4; // 419480804
    public const int Code07 = 0x19004408; // 419447816
    public const int Code08 = 0x190144E0; // 419513568
    public const int Code09 = 0x19004407; // 419447815
    public const int Code10 = 0x190004FD; // 419431677
    public const int Code11 = 0x19000404; // 419431428
    public const int Code12 = 0x190144E8; // 419513576
    public const int Code13 = 0x19000401; // 419431425
    /// <summary>
    /// Low parts 0x004406 to 0x004409 appear here as Code14, Code09, Code07 and Code15.
    /// </summary>
    public const int Code14 = 0x19004406; // 419447814
    public const int Code15 = 0x19004409; // 419447817
    public const int Code16 = 0x1900C4EC; // 419480812
    public const int Code17 = 0x190044FC; // 419448060
    public const int Code18 = 0x190044FE; // 419448062
    public const int Code19 = 0x19000403; // 419431427
    public const int Code20 = 0x19004601; // 419448321
}
