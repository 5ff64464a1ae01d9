/// <summary>
/// Groups 27 int constants with no methods or state; being const, each value is fixed at compile
/// time and written directly into whatever code in this assembly reads it.
/// </summary>
internal class ConstantsBand03 {
    /// <summary>
    /// Constant01 is the smallest value here; every other constant in the class is larger.
    /// </summary>
    public const int Constant01 = 50331648;
    public const int Constant02 = 50614789;
    /// <summary>
    /// Names run in declaration order, not value order: Constant02 (50614789) is larger than
    /// Constant03 (50416134).
    /// </summary>
    public const int Constant03 = 50416134;
    public const int Constant04 = 50565635;
    public const int Constant05 = 50463236;
    public const int Constant06 = 50366977;
    public const int Constant07 = 50397698;
    public const int Constant08 = 50414824;
    public const int Constant09 = 50840812;
    public const int Constant10 = 50355205;
    public const int Constant11 = 50349310;
    public const int Constant12 = 50384100;
    public const int Constant13 = 50355204;
    public const int Constant14 = 50582752;
    public const int Constant15 = 50334722;
    public const int Constant16 = 50414816;
    public const int Constant17 = 50351110;
    public const int Constant18 = 50384108;
    public const int Constant19 = 50480356;
    public const int Constant20 = 50351111;
    public const int Constant21 = 50334721;
    public const int Constant22 = 50480364;
    public const int Constant23 = 50349308;
    public const int Constant24 = 50332925;
    public const int Constant25 = 50840804;
    public const int Constant26 = 50334723;
    public const int Constant27 = 50349569;
}
