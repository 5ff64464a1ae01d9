/// <summary>
/// Lists twenty-three int codes in block 0x17; each is 0x17000000 plus a low 24-bit part, and
/// Code01 is the base itself.
/// </summary>
internal class StatusBlock17
{
    public const int Code01 = 0x17000000; // 385875968
    public const int Code02 = 0x17010202; // 385942018
    public const int Code03 = 0x17008201; // 385909249
    /// <summary>
    /// Low parts 0x00440A to 0x00440D appear here as Code20, Code04, Code11 and Code07; for
    /// example, 0x1700440D = 385875968 + 17421 = 385893389.
    /// </summary>
    public const int Code04 = 0x1700440B; // 385893387
    public const int Code05 = 0x170004FD; // 385877245
    public const int Code06 = 0x1700C4E4; // 385926372
    public const int Code07 = 0x1700440D; // 385893389
    public const int Code08 = 0x170144E8; // 385959144
    public const int Code09 = 0x1700C4EC; // 385926380
    public const int Code10 = 0x170144E0; // 385959136
    public const int Code11 = 0x1700440C; // 385893388
    public const int Code12 = 0x17004407; // 385893383
    public const int Code13 = 0x17000404; // 385876996
    public const int Code14 = 0x17000403; // 385876995
    public const int Code15 = 0x17000401; // 385876993
    public const int Code16 = 0x17000406; // 385876998
    public const int Code18 = 0x170044FC; // 385893628
    public const int Code19 = 0x17000402; // 385876994
    public const int Code20 = 0x1700440A; // 385893386
    public const int Code21 = 0x17000405; // 385876997
    public const int Code22 = 0x170044FE; // 385893630
    public const int Code23 = 0x17004409; // 385893385
    /// <summary>
    /// Code17 is declared last, after Code23; the name, not the position, selects the value
    /// 0x17004408.
    /// </summary>
    public const int Code17 = 0x17004408; // 385893384
}
