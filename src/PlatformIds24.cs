/// <summary>
/// Int constants in the 0x24000000 block, with the same members and offsets from Base as
/// PlatformIds25 and PlatformIds26.
/// </summary>
internal class PlatformIds24
{
    public const int Base = 603979776;
    public const int Axis9 = 604193284;
    public const int Axis7 = 604127750;
    public const int Axis5 = 604078595;
    public const int Axis8 = 604160517;
    /// <summary>
    /// Axis10, Axis6 and Axis5 rise by 32769 from Base + 33281; Axis7, 8 and 9 follow at 147974,
    /// 180741 and 213508.
    /// </summary>
    public const int Axis10 = 604013057;
    public const int Axis6 = 604045826;
    public const int Button14 = 603980802;
    public const int SystemButton2 = 603997436;
    public const int Button15 = 603980801;
    public const int Button12 = 603997189;
    public const int Button13 = 603980803;
    public const int SystemButton3 = 603997438;
    public const int Button11 = 603980804;
    public const int SystemButton1 = 603981053;
    public const int Button16 = 603997697;
}
