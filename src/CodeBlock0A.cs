/// <summary>
/// Holds integer constants whose names give their values in hexadecimal, every name beginning 0A,
/// so each value sits in the range 167772160 to 184549375.
/// </summary>
internal class CodeBlock0A
{
    /// <summary>
    /// 0x0A000000 = 10 × 16777216 = 167772160. Each other value here is this plus the low 24 bits
    /// its name spells.
    /// </summary>
    public const int Code0A000000 = 167772160;

    public const int Code0A020201 = 167903745;

    public const int Code0A00C203 = 167821827;

    public const int Code0A010202 = 167838210;

    public const int Code0A0244E4 = 167920868;

    public const int Code0A004409 = 167789577;

    public const int Code0A000402 = 167773186;

    public const int Code0A0004FD = 167773437;

    public const int Code0A00440A = 167789578;

    public const int Code0A0144E0 = 167855328;

    /// <summary>
    /// 167772160 + 0x7C4EC (509164) = 168281324. This low part also appears in Code0307C4EC and
    /// Code0707C4EC, with a different top byte.
    /// </summary>
    public const int Code0A07C4EC = 168281324;

    public const int Code0A07C4E0 = 168281312;

    public const int Code0A004407 = 167789575;

    public const int Code0A0044FC = 167789820;

    public const int Code0A07C4E4 = 168281316;

    public const int Code0A000401 = 167773185;

    public const int Code0A000405 = 167773189;

    public const int Code0A0144E8 = 167855336;

    public const int Code0A000404 = 167773188;

    public const int Code0A0244EC = 167920876;

    public const int Code0A004406 = 167789574;

    public const int Code0A000403 = 167773187;

    public const int Code0A004408 = 167789576;

    public const int Code0A0044FE = 167789822;

    public const int Code0A07C4E8 = 168281320;

    public const int Code0A004601 = 167790081;
}
