/// <summary>
/// Lists twenty-three int codes in block 0x06. Several low parts differ from the other blocks:
/// Code05 and Code03 use 0x008A01 and 0x010A02, where the others use 0x008201 and 0x010202.
/// </summary>
internal class StatusBlock06
{
    public const int Code01 = 0x06000000; // 100663296
    public const int Code02 = 0x06025A04; // 100817412
    public const int Code03 = 0x06010A02; // 100731394
    public const int Code04 = 0x06018A03; // 100764163
    /// <summary>
    /// 0x06008A01 = 100663296 + 35329 = 100698625.
    /// </summary>
    public const int Code05 = 0x06008A01; // 100698625
    public const int Code06 = 0x0603DA05; // 100915717
    public const int Code07 = 0x06006405; // 100688901
    public const int Code08 = 0x0603DCE0; // 100916448
    /// <summary>
    /// Code09 to Code11 and Code19 share 0x07C4xx low parts, the largest in this block; 0x0607C4E8
    /// is 101172456.
    /// </summary>
    public const int Code09 = 0x0607C4E8; // 101172456
    public const int Code10 = 0x0607C4EC; // 101172460
    public const int Code11 = 0x0607C4E0; // 101172448
    public const int Code12 = 0x060004FD; // 100664573
    public const int Code13 = 0x06005404; // 100684804
    public const int Code14 = 0x060044FE; // 100680958
    public const int Code15 = 0x06006406; // 100688902
    public const int Code16 = 0x06001401; // 100668417
    public const int Code17 = 0x06004C07; // 100682759
    public const int Code18 = 0x0603DCE8; // 100916456
    public const int Code19 = 0x0607C4E4; // 101172452
    public const int Code20 = 0x060044FC; // 100680956
    public const int Code21 = 0x06001402; // 100668418
    public const int Code22 = 0x06001403; // 100668419
    public const int Code23 = 0x06004601; // 100681217
}
