/// <summary>
/// Declares 23 int constants and nothing else, fixed at compile time and visible only inside this
/// assembly.
/// </summary>
internal class ConstantsBand1F {
    /// <summary>
    /// Smallest of the 23 values; every other constant here exceeds it.
    /// </summary>
    public const int Constant01 = 520093696;
    public const int Constant02 = 520126977;
    public const int Constant03 = 520159746;
    /// <summary>
    /// Declaration order does not track value: Constant04 (520111113) comes before the smaller
    /// Constant05 (520094727).
    /// </summary>
    public const int Constant04 = 520111113;
    public const int Constant05 = 520094727;
    public const int Constant06 = 520111112;
    public const int Constant07 = 520094722;
    public const int Constant08 = 520111356;
    public const int Constant09 = 520144100;
    public const int Constant10 = 520111116;
    public const int Constant11 = 520094721;
    public const int Constant12 = 520094726;
    public const int Constant13 = 520111114;
    public const int Constant14 = 520111358;
    public const int Constant15 = 520144108;
    public const int Constant16 = 520094723;
    public const int Constant17 = 520111115;
    public const int Constant18 = 520176872;
    public const int Constant19 = 520094724;
    public const int Constant20 = 520176864;
    public const int Constant21 = 520094973;
    public const int Constant22 = 520094725;
    public const int Constant23 = 520111617;
}
