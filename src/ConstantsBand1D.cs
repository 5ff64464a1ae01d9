/// <summary>
/// Holds 18 int constants only; because they are const, changing one takes effect only where the
/// reading code is recompiled.
/// </summary>
internal class ConstantsBand1D {
    public const int Constant01 = 486539264;
    public const int Constant02 = 486605314;
    public const int Constant03 = 486572545;
    public const int Constant04 = 486556926;
    public const int Constant05 = 486540541;
    public const int Constant06 = 486622440;
    public const int Constant07 = 486556924;
    public const int Constant08 = 486540290;
    public const int Constant09 = 486540294;
    public const int Constant10 = 486589676;
    public const int Constant11 = 486556679;
    /// <summary>
    /// Constant12 (486540291) sits one below Constant17 (486540292), so values here are not ordered
    /// by their names.
    /// </summary>
    public const int Constant12 = 486540291;
    public const int Constant13 = 486540289;
    public const int Constant14 = 486589668;
    public const int Constant15 = 486622432;
    public const int Constant16 = 486540293;
    public const int Constant17 = 486540292;
    public const int Constant18 = 486557185;
}
