/// <summary>
/// Lists twenty-two int codes in block 0x08; each is 0x08000000 plus a low 24-bit part, and Code01
/// is the base.
/// </summary>
internal class StatusBlock08
{
    /// <summary>
    /// Const values are copied into each use site at compile time, so changing one here requires
    /// rebuilding the code that reads it.
    /// </summary>
    public const int Code01 = 0x08000000; // 134217728
    public const int Code02 = 0x08010202; // 134283778
    /// <summary>
    /// Code03 adds 0x024203: 134217728 + 147971 = 134365699.
    /// </summary>
    public const int Code03 = 0x08024203; // 134365699
    public const int Code04 = 0x08008201; // 134251009
    public const int Code05 = 0x080044FE; // 134235390
    public const int Code06 = 0x08000405; // 134218757
    public const int Code07 = 0x0800C4E4; // 134268132
    public const int Code08 = 0x08004409; // 134235145
    public const int Code09 = 0x0800C4EC; // 134268140
    public const int Code10 = 0x080144E8; // 134300904
    public const int Code11 = 0x08000404; // 134218756
    public const int Code12 = 0x0800440A; // 134235146
    public const int Code13 = 0x080044FC; // 134235388
    public const int Code14 = 0x08000403; // 134218755
    public const int Code15 = 0x080144E0; // 134300896
    public const int Code16 = 0x080004FD; // 134219005
    public const int Code17 = 0x08000401; // 134218753
    public const int Code18 = 0x08000402; // 134218754
    public const int Code19 = 0x08000406; // 134218758
    public const int Code20 = 0x08000407; // 134218759
    public const int Code21 = 0x08004408; // 134235144
    public const int Code22 = 0x08004601; // 134235649
}
