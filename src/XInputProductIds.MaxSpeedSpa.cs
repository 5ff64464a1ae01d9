/// <summary>
/// Lists twenty-one int codes in block 0x16; each is 0x16000000 plus a low 24-bit part, with Code01
/// as the bare base.
/// </summary>
internal class StatusBlock16
{
    public const int Code01 = 0x16000000; // 369098752
    public const int Code02 = 0x16010202; // 369164802
    public const int Code03 = 0x16008201; // 369132033
    /// <summary>
    /// 0x160144E8 is 0x16000000 + 0x0144E8, which is 369098752 + 83176 = 369181928.
    /// </summary>
    public const int Code04 = 0x160144E8; // 369181928
    public const int Code05 = 0x160044FC; // 369116412
    public const int Code06 = 0x16000404; // 369099780
    public const int Code07 = 0x16004408; // 369116168
    public const int Code08 = 0x160044FE; // 369116414
    /// <summary>
    /// Code22 is declared between Code08 and Code10; constants are referenced by name, so
    /// declaration order does not change any value.
    /// </summary>
    public const int Code22 = 0x16004406; // 369116166
    public const int Code10 = 0x160004FD; // 369100029
    public const int Code11 = 0x16004407; // 369116167
    public const int Code12 = 0x1600440B; // 369116171
    public const int Code13 = 0x16000402; // 369099778
    public const int Code14 = 0x1600440A; // 369116170
    public const int Code15 = 0x16000405; // 369099781
    public const int Code16 = 0x16000401; // 369099777
    public const int Code17 = 0x1600C4EC; // 369149164
    public const int Code18 = 0x1600C4E4; // 369149156
    public const int Code19 = 0x16004409; // 369116169
    public const int Code20 = 0x16000403; // 369099779
    public const int Code21 = 0x160144E0; // 369181920
}
