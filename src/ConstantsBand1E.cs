/// <summary>
/// Collects 25 int constants and no methods; each is a compile-time literal, so reading code holds
/// a copy of the value rather than a reference to this class.
/// </summary>
internal class ConstantsBand1E {
    /// <summary>
    /// Lowest value in the class; all 24 others are greater.
    /// </summary>
    public const int Constant01 = 503316480;
    public const int Constant02 = 503349761;
    public const int Constant03 = 503382530;
    public const int Constant04 = 503415299;
    public const int Constant05 = 503366884;
    public const int Constant06 = 503317508;
    public const int Constant07 = 503333899;
    public const int Constant08 = 503399648;
    public const int Constant09 = 503333896;
    public const int Constant10 = 503333900;
    /// <summary>
    /// Constant10 (503333900) and Constant11 (503333901) are adjacent integers, so any change must
    /// keep them distinct.
    /// </summary>
    public const int Constant11 = 503333901;
    public const int Constant12 = 503317505;
    public const int Constant13 = 503366892;
    public const int Constant14 = 503399656;
    public const int Constant15 = 503317506;
    public const int Constant16 = 503333895;
    public const int Constant17 = 503317507;
    public const int Constant18 = 503334140;
    public const int Constant19 = 503333898;
    public const int Constant20 = 503333897;
    public const int Constant21 = 503317510;
    public const int Constant22 = 503317509;
    public const int Constant23 = 503334142;
    public const int Constant24 = 503317757;
    public const int Constant25 = 503334401;
}
