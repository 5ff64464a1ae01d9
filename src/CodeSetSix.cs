/// <summary>
/// Names nineteen integer codes as constants; because they are const, each value is copied into the
/// code that uses it when that code compiles.
/// </summary>
internal class CodeSetSix
{
    /// <summary>
    /// Smallest value here; Code03 exceeds Code04, so numbering does not sort the values.
    /// </summary>
    public const int Code01 = 469762048;
    public const int Code02 = 469828098;
    public const int Code03 = 470041091;
    public const int Code04 = 469795329;
    public const int Code05 = 469763075;
    public const int Code06 = 470041832;
    public const int Code07 = 469779708;
    public const int Code08 = 469812460;
    public const int Code09 = 469845224;
    public const int Code10 = 469763325;
    public const int Code11 = 469763074;
    public const int Code12 = 469763077;
    public const int Code13 = 469779462;
    public const int Code14 = 469763073;
    public const int Code15 = 469763076;
    public const int Code16 = 469779710;
    public const int Code17 = 469812452;
    public const int Code18 = 469845216;
    public const int Code19 = 469779969;
    public CodeSetSix() {}
}
