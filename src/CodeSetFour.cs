/// <summary>
/// Defines twenty-six integer codes as constants of one internal type, so only this assembly can
/// name them and each use is fixed when it compiles.
/// </summary>
internal class CodeSetFour
{
    /// <summary>
    /// Lowest value of the set; every other constant here is greater.
    /// </summary>
    public const int Code01 = 687865856;
    public const int Code02 = 687931906;
    /// <summary>
    /// Code03 is larger than Code04 although it is numbered first; sort or compare by value, not by
    /// name.
    /// </summary>
    public const int Code03 = 688095748;
    public const int Code04 = 687899137;
    public const int Code05 = 687997443;
    public const int Code06 = 688112864;
    public const int Code07 = 687866885;
    public const int Code08 = 687949024;
    public const int Code09 = 687866886;
    public const int Code10 = 687866884;
    public const int Code11 = 687867133;
    public const int Code12 = 687883516;
    public const int Code13 = 687883271;
    public const int Code14 = 688014572;
    public const int Code15 = 687866883;
    public const int Code16 = 687916268;
    public const int Code17 = 687883272;
    public const int Code18 = 687916260;
    public const int Code19 = 688112872;
    public const int Code20 = 687866882;
    public const int Code21 = 687866881;
    public const int Code22 = 687883518;
    public const int Code23 = 687883273;
    public const int Code24 = 687949032;
    public const int Code25 = 688014564;
    public const int Code26 = 687883777;
    public CodeSetFour() {}
}
