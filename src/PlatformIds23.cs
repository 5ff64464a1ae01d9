/// <summary>
/// Int constants in the 0x23000000 block, each Base plus an offset.
/// </summary>
internal class PlatformIds23
{
    public const int Base = 587202560;
    public const int Axis10 = 587235841;
    public const int Axis5 = 587301379;
    public const int Axis6 = 587268610;
    public const int Axis7 = 587350532;
    /// <summary>
    /// Button15, 14, 13 and 11 run Base + 1025 through 1028; Button12 is Base + 17413 and Button16
    /// Base + 17921.
    /// </summary>
    public const int Button11 = 587203588;
    public const int Button15 = 587203585;
    public const int SystemButton3 = 587220222;
    public const int Button14 = 587203586;
    public const int SystemButton1 = 587203837;
    public const int Button12 = 587219973;
    public const int Button13 = 587203587;
    public const int SystemButton2 = 587220220;
    public const int Button16 = 587220481;
}
