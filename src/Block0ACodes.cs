/// <summary>
/// Codes with top byte 0x0A. Each is 0x0A000000 (167772160) plus the six hex digits after Code, so
/// Code00C203 is 167772160 + 49667 = 167821827. Because the top byte is below 0x80, every value
/// here is positive as an int. Shifting a value right by 24 yields 10, which tells these codes
/// apart from the values in the other blocks.
/// </summary>
internal class Block0ACodes {
    public const int Code000000 = 167772160;

    public const int Code020201 = 167903745;

    public const int Code00C203 = 167821827;

    public const int Code010202 = 167838210;

    public const int Code0244E4 = 167920868;

    public const int Code004409 = 167789577;

    public const int Code000402 = 167773186;

    public const int Code0004FD = 167773437;

    public const int Code00440A = 167789578;

    public const int Code0144E0 = 167855328;

    public const int Code07C4EC = 168281324;

    public const int Code07C4E0 = 168281312;

    public const int Code004407 = 167789575;

    public const int Code0044FC = 167789820;

    public const int Code07C4E4 = 168281316;

    public const int Code000401 = 167773185;

    public const int Code000405 = 167773189;

    public const int Code0144E8 = 167855336;

    public const int Code000404 = 167773188;

    public const int Code0244EC = 167920876;

    public const int Code004406 = 167789574;

    public const int Code000403 = 167773187;

    public const int Code004408 = 167789576;

    public const int Code0044FE = 167789822;

    public const int Code07C4E8 = 168281320;

    public const int Code004601 = 167790081;
}
