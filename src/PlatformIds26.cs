/// <summary>
/// Int constants in the 0x26000000 block, each Base plus an offset.
/// </summary>
internal class PlatformIds26
{
    public const int Base = 637534208;
    /// <summary>
    /// Axis5 is Base + 98819, 32769 above Axis6 at 66050, which is itself 32769 above Axis10 at
    /// 33281.
    /// </summary>
    public const int Axis5 = 637633027;
    public const int Axis6 = 637600258;
    public const int Axis7 = 637682182;
    public const int Axis8 = 637714949;
    public const int Axis9 = 637747716;
    public const int Axis10 = 637567489;
    public const int SystemButton2 = 637551868;
    public const int Button11 = 637535236;
    public const int Button12 = 637551621;
    public const int Button13 = 637535235;
    public const int Button14 = 637535234;
    /// <summary>
    /// Button15 here is Base + 1025, while PlatformIds27 puts Button15 at Base + 1026.
    /// </summary>
    public const int Button15 = 637535233;
    public const int SystemButton3 = 637551870;
    public const int SystemButton1 = 637535485;
    public const int Button16 = 637552129;
}
