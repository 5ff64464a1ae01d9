/// <summary>
/// Codes built the same way with top byte 0x07. Each value is 0x07000000 (117440512, Code000000)
/// plus the hex suffix of its name, so Code024205 is 117440512 + 147973 = 117588485. Many suffixes,
/// such as 0044FC or 07C4E4, also appear in the other code classes. A pair with the same name in
/// two classes differs only in the top byte, and the two compare equal after masking with
/// 0x00FFFFFF.
/// </summary>
internal class Block07Codes {
    public const int Code000000 = 117440512;

    public const int Code024205 = 117588485;

    public const int Code038203 = 117670403;

    public const int Code008201 = 117473793;

    public const int Code01C204 = 117555716;

    public const int Code010202 = 117506562;

    public const int Code03C4E8 = 117687528;

    public const int Code004408 = 117457928;

    public const int Code000401 = 117441537;

    public const int Code00C4EC = 117490924;

    public const int Code0044FE = 117458174;

    public const int Code07C4E8 = 117949672;

    public const int Code07C4E4 = 117949668;

    public const int Code0004FD = 117441789;

    public const int Code0244EC = 117589228;

    public const int Code0044FC = 117458172;

    public const int Code004407 = 117457927;

    public const int Code07C4EC = 117949676;

    public const int Code0144E8 = 117523688;

    public const int Code0244E4 = 117589220;

    public const int Code00C4E4 = 117490916;

    public const int Code03C4E0 = 117687520;

    public const int Code004405 = 117457925;

    public const int Code07C4E0 = 117949664;

    public const int Code000402 = 117441538;

    public const int Code004404 = 117457924;

    public const int Code0144E0 = 117523680;

    public const int Code004409 = 117457929;

    public const int Code004406 = 117457926;

    public const int Code000403 = 117441539;

    public const int Code004601 = 117458433;
}
