/// <summary>
/// Int constants in the 0x25000000 block, each Base plus an offset.
/// </summary>
internal class PlatformIds25
{
    public const int Base = 620756992;
    public const int Axis8 = 620937733;
    public const int Axis5 = 620855811;
    public const int Axis9 = 620970500;
    public const int Axis6 = 620823042;
    public const int Axis10 = 620790273;
    public const int Axis7 = 620904966;
    public const int SystemButton2 = 620774652;
    public const int Button11 = 620758020;
    public const int SystemButton1 = 620758269;
    public const int Button14 = 620758018;
    public const int Button12 = 620774405;
    public const int Button13 = 620758019;
    public const int SystemButton3 = 620774654;
    /// <summary>
    /// Button15, 14, 13 and 11 are Base + 1025 through 1028, matching PlatformIds23 and
    /// PlatformIds24, so corresponding constants differ only by the difference in Base.
    /// </summary>
    public const int Button15 = 620758017;
    public const int Button16 = 620774913;
}
