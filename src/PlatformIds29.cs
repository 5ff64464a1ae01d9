/// <summary>
/// Int constants in the 0x29000000 block, each Base plus an offset.
/// </summary>
internal class PlatformIds29
{
    public const int Base = 687865856;
    /// <summary>
    /// Axis3 and Axis1 are Base + 33281 and 66050, the offsets Axis10 and Axis6 have in
    /// PlatformIds20.
    /// </summary>
    public const int Axis1 = 687931906;
    public const int Axis2 = 688095748;
    public const int Axis3 = 687899137;
    public const int Axis4 = 687997443;
    /// <summary>
    /// Each Direction pairs with another 8 away: 1 and 6 at Base + 247008 and 247016, and likewise
    /// 2 and 7, 3 and 8, 5 and 4.
    /// </summary>
    public const int Direction1 = 688112864;
    /// <summary>
    /// Button8, 7, 5, 3, 1 and 2 run Base + 1025 through 1030 in that order.
    /// </summary>
    public const int Button1 = 687866885;
    public const int Direction2 = 687949024;
    public const int Button2 = 687866886;
    public const int Button3 = 687866884;
    public const int SystemButton1 = 687867133;
    public const int SystemButton2 = 687883516;
    public const int Button4 = 687883271;
    public const int Direction3 = 688014572;
    public const int Button5 = 687866883;
    public const int Direction4 = 687916268;
    public const int Button6 = 687883272;
    public const int Direction5 = 687916260;
    public const int Direction6 = 688112872;
    public const int Button7 = 687866882;
    public const int Button8 = 687866881;
    public const int SystemButton3 = 687883518;
    public const int Button9 = 687883273;
    public const int Direction7 = 687949032;
    public const int Direction8 = 688014564;
    public const int Button10 = 687883777;
}
