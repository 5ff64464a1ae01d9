/// <summary>
/// Declares twenty-five integer codes as constants of one internal type, with no fields, methods or
/// run-time state besides them.
/// </summary>
internal class CodeSetThree
{
    /// <summary>
    /// Smallest value in the set; each other constant is larger.
    /// </summary>
    public const int Code01 = 218103808;
    public const int Code02 = 218169858;
    /// <summary>
    /// Code03 is larger than Code04 although numbered first, so keep value comparisons independent
    /// of the names.
    /// </summary>
    public const int Code03 = 218251779;
    public const int Code04 = 218137089;
    public const int Code05 = 218186984;
    public const int Code06 = 218154220;
    public const int Code07 = 218121468;
    public const int Code08 = 218121225;
    public const int Code09 = 218104833;
    public const int Code10 = 218104836;
    public const int Code11 = 218105085;
    public const int Code12 = 218186976;
    public const int Code13 = 218252516;
    public const int Code14 = 218104838;
    public const int Code15 = 218121226;
    public const int Code16 = 218121224;
    public const int Code17 = 218104835;
    public const int Code18 = 218104839;
    public const int Code19 = 218121227;
    public const int Code20 = 218104837;
    public const int Code21 = 218154212;
    public const int Code22 = 218121470;
    public const int Code23 = 218104834;
    public const int Code24 = 218252524;
    public const int Code25 = 218121729;
    public CodeSetThree() {}
}
