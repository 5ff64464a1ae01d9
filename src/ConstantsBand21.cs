/// <summary>
/// Declares 20 int constants only; each value is compiled into the code that reads it, so no
/// instance of the class is needed.
/// </summary>
internal class ConstantsBand21 {
    public const int Constant01 = 553648128;
    public const int Constant02 = 553681409;
    public const int Constant03 = 553714178;
    /// <summary>
    /// Constant04 (554157288) is larger than the following Constant05 (553649154), so numbering
    /// says nothing about magnitude.
    /// </summary>
    public const int Constant04 = 554157288;
    public const int Constant05 = 553649154;
    public const int Constant06 = 553698532;
    public const int Constant07 = 553649157;
    public const int Constant08 = 554157292;
    public const int Constant09 = 553665790;
    public const int Constant10 = 553665788;
    public const int Constant11 = 553731304;
    public const int Constant12 = 553731296;
    public const int Constant13 = 553649155;
    public const int Constant14 = 554157280;
    public const int Constant15 = 554157284;
    public const int Constant16 = 553649156;
    public const int Constant17 = 553698540;
    public const int Constant18 = 553649153;
    public const int Constant19 = 553649405;
    public const int Constant20 = 553666049;
}
