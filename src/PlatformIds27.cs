/// <summary>
/// Int constants in the 0x27000000 block, each Base plus an offset, with the Button values falling
/// into four runs of consecutive offsets.
/// </summary>
internal class PlatformIds27
{
    public const int Base = 654311424;
    public const int Axis17 = 654656002;
    public const int Axis18 = 654639617;
    public const int Button32 = 654320645;
    /// <summary>
    /// Button33, 40, 32, 49 and 48 run Base + 9219 through 9223.
    /// </summary>
    public const int Button33 = 654320643;
    /// <summary>
    /// Button34 sits in the run Base + 23560 through 23566, ordered Button45, 39, 34, 46, 53, 54,
    /// 47.
    /// </summary>
    public const int Button34 = 654334986;
    public const int Button15 = 654312450;
    public const int Button35 = 654332952;
    public const int Button36 = 654332949;
    public const int SystemButton3 = 654329086;
    public const int Button37 = 654332946;
    /// <summary>
    /// Button38, 52, 44, 37, 51, 43, 36, 50, 42 and 35 fill Base + 21519 through 21528, one apart.
    /// </summary>
    public const int Button38 = 654332943;
    public const int SystemButton2 = 654329084;
    public const int Button39 = 654334985;
    public const int Button40 = 654320644;
    public const int Button41 = 654312449;
    public const int Button42 = 654332951;
    public const int Button43 = 654332948;
    public const int Button44 = 654332945;
    public const int Button45 = 654334984;
    public const int Button46 = 654334987;
    public const int Button47 = 654334990;
    public const int SystemButton1 = 654312701;
    public const int Button48 = 654320647;
    public const int Button49 = 654320646;
    public const int Button50 = 654332950;
    public const int Button51 = 654332947;
    public const int Button52 = 654332944;
    public const int Button53 = 654334988;
    public const int Button54 = 654334989;
}
