/// <summary>
/// Int constants in the 0x22000000 block, each Base plus an offset.
/// </summary>
internal class PlatformIds22
{
    public const int Base = 570425344;
    /// <summary>
    /// Axis10 and Axis6 are Base + 33281 and 66050, as in PlatformIds20.
    /// </summary>
    public const int Axis10 = 570458625;
    public const int Axis6 = 570491394;
    public const int Button13 = 570426372;
    public const int Button8 = 570426370;
    public const int SystemButton1 = 570426621;
    public const int Direction7 = 570508520;
    /// <summary>
    /// Button2, 8, 19, 13 and 15 run Base + 1025 through 1029.
    /// </summary>
    public const int Button2 = 570426369;
    public const int Button15 = 570426373;
    public const int Direction4 = 570475756;
    public const int SystemButton3 = 570443006;
    /// <summary>
    /// Direction11, 10, 13 and 12 step by 4 from Base + 509152 to Base + 509164.
    /// </summary>
    public const int Direction10 = 570934500;
    public const int Direction5 = 570475748;
    public const int Button9 = 570442758;
    public const int Direction2 = 570508512;
    public const int Direction11 = 570934496;
    public const int SystemButton2 = 570443004;
    public const int Button19 = 570426371;
    public const int Direction12 = 570934508;
    public const int Direction13 = 570934504;
    public const int Button6 = 570443265;
}
