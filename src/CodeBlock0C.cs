/// <summary>
/// Holds integer constants named by their own hexadecimal values, every name beginning 0C, so each
/// lies between 201326592 and 218103807.
/// </summary>
internal class CodeBlock0C
{
    public const int Code0C000000 = 201326592;

    public const int Code0C008201 = 201359873;

    public const int Code0C010202 = 201392642;

    public const int Code0C004406 = 201344006;

    public const int Code0C00C4EC = 201377004;

    public const int Code0C004408 = 201344008;

    public const int Code0C0044FE = 201344254;

    public const int Code0C00C4E4 = 201376996;

    public const int Code0C0044FC = 201344252;

    public const int Code0C000401 = 201327617;

    public const int Code0C000404 = 201327620;

    public const int Code0C0144E8 = 201409768;

    public const int Code0C000403 = 201327619;

    public const int Code0C0144E0 = 201409760;

    public const int Code0C0004FD = 201327869;

    public const int Code0C004407 = 201344007;

    /// <summary>
    /// This is the one member declared internal rather than public. Because the class itself is
    /// internal, it can be used in the same places as the public ones.
    /// </summary>
    internal const int Code0C000402 = 201327618;

    public const int Code0C000405 = 201327621;
}
