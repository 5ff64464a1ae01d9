/// <summary>
/// Codes with top byte 0x0C, laid out like the other blocks: 201326592 (0x0C000000) plus the name's
/// hex suffix. For example, Code004406 is 201326592 + 17414 = 201344006. Code000402 is declared
/// internal rather than public, but inside an internal class both reach the same callers.
/// </summary>
internal class Block0CCodes {
    public const int Code000000 = 201326592;

    public const int Code008201 = 201359873;

    public const int Code010202 = 201392642;

    public const int Code004406 = 201344006;

    public const int Code00C4EC = 201377004;

    public const int Code004408 = 201344008;

    public const int Code0044FE = 201344254;

    public const int Code00C4E4 = 201376996;

    public const int Code0044FC = 201344252;

    public const int Code000401 = 201327617;

    public const int Code000404 = 201327620;

    public const int Code0144E8 = 201409768;

    public const int Code000403 = 201327619;

    public const int Code0144E0 = 201409760;

    public const int Code0004FD = 201327869;

    public const int Code004407 = 201344007;

    internal const int Code000402 = 201327618;

    public const int Code000405 = 201327621;
}
