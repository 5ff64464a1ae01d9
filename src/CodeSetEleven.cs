/// <summary>
/// Names thirty fixed integer codes; as const fields they are compiled straight into each
/// expression that uses them, so editing a value changes every use on rebuild.
/// </summary>
internal class CodeSetEleven
{
    /// <summary>
    /// Code01 is the lowest value in the set; each later name holds a larger one.
    /// </summary>
    public const int Code01 = 654311424;
    /// <summary>
    /// Numbering does not sort the values: Code02 is larger than Code03, so range checks cannot
    /// rely on name order.
    /// </summary>
    public const int Code02 = 654656002;
    public const int Code03 = 654639617;
    public const int Code04 = 654320645;
    public const int Code05 = 654320643;
    public const int Code06 = 654334986;
    public const int Code07 = 654312450;
    public const int Code08 = 654332952;
    public const int Code09 = 654332949;
    public const int Code10 = 654329086;
    public const int Code11 = 654332946;
    public const int Code12 = 654332943;
    public const int Code13 = 654329084;
    public const int Code14 = 654334985;
    public const int Code15 = 654320644;
    public const int Code16 = 654312449;
    public const int Code17 = 654332951;
    public const int Code18 = 654332948;
    public const int Code19 = 654332945;
    public const int Code20 = 654334984;
    public const int Code21 = 654334987;
    public const int Code22 = 654334990;
    public const int Code23 = 654312701;
    public const int Code24 = 654320647;
    public const int Code25 = 654320646;
    public const int Code26 = 654332950;
    public const int Code27 = 654332947;
    public const int Code28 = 654332944;
    public const int Code29 = 654334988;
    public const int Code30 = 654334989;
    /// <summary>
    /// Creating an instance adds nothing, since C# allows these constants only through the type
    /// name.
    /// </summary>
    public CodeSetEleven() {}
}
