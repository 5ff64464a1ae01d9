/// <summary>
/// Groups 31 int constants with no behaviour of their own; callers in this assembly reference them
/// by class name, and the compiler substitutes each literal value at the point of use.
/// </summary>
internal class ConstantsBand07 {
    /// <summary>
    /// Smallest value in the class; each later constant is above it.
    /// </summary>
    public const int Constant01 = 117440512;
    public const int Constant02 = 117588485;
    public const int Constant03 = 117670403;
    public const int Constant04 = 117473793;
    public const int Constant05 = 117555716;
    public const int Constant06 = 117506562;
    public const int Constant07 = 117687528;
    public const int Constant08 = 117457928;
    public const int Constant09 = 117441537;
    public const int Constant10 = 117490924;
    public const int Constant11 = 117458174;
    /// <summary>
    /// Constant12 (117949672) and Constant13 (117949668) differ by only 4, so a small edit to
    /// either could make it equal a sibling.
    /// </summary>
    public const int Constant12 = 117949672;
    public const int Constant13 = 117949668;
    public const int Constant14 = 117441789;
    public const int Constant15 = 117589228;
    public const int Constant16 = 117458172;
    public const int Constant17 = 117457927;
    public const int Constant18 = 117949676;
    public const int Constant19 = 117523688;
    public const int Constant20 = 117589220;
    public const int Constant21 = 117490916;
    public const int Constant22 = 117687520;
    public const int Constant23 = 117457925;
    public const int Constant24 = 117949664;
    public const int Constant25 = 117441538;
    public const int Constant26 = 117457924;
    public const int Constant27 = 117523680;
    public const int Constant28 = 117457929;
    public const int Constant29 = 117457926;
    public const int Constant30 = 117441539;
    public const int Constant31 = 117458433;
}
