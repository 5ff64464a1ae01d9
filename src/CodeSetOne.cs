/// <summary>
/// Holds nineteen integer codes as compile-time constants, with no state, methods or run-time
/// setup.
/// </summary>
internal class CodeSetOne
{
    /// <summary>
    /// Smallest of the nineteen; Code02 holds a larger value than Code03, so name order and value
    /// order differ.
    /// </summary>
    public const int Code01 = 452984832;
    public const int Code02 = 453050882;
    public const int Code03 = 453018113;
    public const int Code04 = 452985860;
    public const int Code05 = 453002245;
    public const int Code06 = 453035244;
    public const int Code07 = 453002246;
    public const int Code08 = 453035236;
    public const int Code09 = 452985859;
    public const int Code10 = 453002247;
    public const int Code11 = 452985857;
    public const int Code12 = 453002494;
    public const int Code13 = 453068008;
    public const int Code14 = 453002492;
    public const int Code15 = 453068000;
    public const int Code16 = 452985858;
    public const int Code17 = 453002248;
    public const int Code18 = 452986109;
    public const int Code19 = 453002753;
    /// <summary>
    /// Instances are empty; the constants are read through the type name.
    /// </summary>
    public CodeSetOne() {}
}
