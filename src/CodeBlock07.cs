/// <summary>
/// Holds integer constants named by their own hexadecimal values, with every name beginning 07, so
/// each value falls between 117440512 and 134217727; as const fields they are compiled into each
/// place that uses them.
/// </summary>
internal class CodeBlock07
{
    /// <summary>
    /// 0x07000000 = 7 × 16777216 = 117440512, so Code07024205 is 117440512 + 0x24205 (147973) =
    /// 117588485.
    /// </summary>
    public const int Code07000000 = 117440512;

    public const int Code07024205 = 117588485;

    public const int Code07038203 = 117670403;

    public const int Code07008201 = 117473793;

    public const int Code0701C204 = 117555716;

    public const int Code07010202 = 117506562;

    public const int Code0703C4E8 = 117687528;

    public const int Code07004408 = 117457928;

    public const int Code07000401 = 117441537;

    public const int Code0700C4EC = 117490924;

    public const int Code070044FE = 117458174;

    public const int Code0707C4E8 = 117949672;

    public const int Code0707C4E4 = 117949668;

    public const int Code070004FD = 117441789;

    public const int Code070244EC = 117589228;

    public const int Code070044FC = 117458172;

    public const int Code07004407 = 117457927;

    /// <summary>
    /// The low part 0x7C4EC = 509164 gives 117949676, and Code0707C4E0, Code0707C4E4 and
    /// Code0707C4E8 differ from it only in the last byte, four apart: 117949664, 117949668 and
    /// 117949672.
    /// </summary>
    public const int Code0707C4EC = 117949676;

    public const int Code070144E8 = 117523688;

    public const int Code070244E4 = 117589220;

    public const int Code0700C4E4 = 117490916;

    public const int Code0703C4E0 = 117687520;

    public const int Code07004405 = 117457925;

    public const int Code0707C4E0 = 117949664;

    public const int Code07000402 = 117441538;

    public const int Code07004404 = 117457924;

    public const int Code070144E0 = 117523680;

    public const int Code07004409 = 117457929;

    public const int Code07004406 = 117457926;

    public const int Code07000403 = 117441539;

    public const int Code07004601 = 117458433;
}
