/// <summary>
/// Int constants in the 0x1C000000 block: Base itself, then Base plus small offsets.
/// </summary>
internal class PlatformIds1C
{
    public const int Base = 469762048;
    public const int Axis11 = 469828098;
    public const int Axis12 = 470041091;
    public const int Axis13 = 469795329;
    public const int Button14 = 469763075;
    public const int Direction9 = 470041832;
    public const int SystemButton2 = 469779708;
    /// <summary>
    /// Direction4 and Direction5 are Base + 50412 and 50404, 8 apart; Direction6 and Direction1
    /// pair the same way at 83176 and 83168.
    /// </summary>
    public const int Direction4 = 469812460;
    public const int Direction6 = 469845224;
    public const int SystemButton1 = 469763325;
    public const int Button17 = 469763074;
    public const int Button11 = 469763077;
    public const int Button1 = 469779462;
    /// <summary>
    /// Button2, 17, 14, 15 and 11 take the consecutive offsets Base + 1025 through 1029.
    /// </summary>
    public const int Button2 = 469763073;
    public const int Button15 = 469763076;
    public const int SystemButton3 = 469779710;
    public const int Direction5 = 469812452;
    public const int Direction1 = 469845216;
    public const int Button18 = 469779969;
}
