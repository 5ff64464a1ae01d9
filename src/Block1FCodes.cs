/// <summary>
/// Codes with top byte 0x1F. Each is 520093696 (0x1F000000) plus its name's hex suffix, so
/// Code00440C is 520093696 + 17420 = 520111116. Masking any value with 0xFF000000 gives exactly
/// Code000000, which is how a value from this class can be told apart from the 0x03, 0x07, 0x0A and
/// 0x0C blocks.
/// </summary>
internal class Block1FCodes {
    public const int Code000000 = 520093696;

    public const int Code008201 = 520126977;

    public const int Code010202 = 520159746;

    public const int Code004409 = 520111113;

    public const int Code000407 = 520094727;

    public const int Code004408 = 520111112;

    public const int Code000402 = 520094722;

    public const int Code0044FC = 520111356;

    public const int Code00C4E4 = 520144100;

    public const int Code00440C = 520111116;

    public const int Code000401 = 520094721;

    public const int Code000406 = 520094726;

    public const int Code00440A = 520111114;

    public const int Code0044FE = 520111358;

    public const int Code00C4EC = 520144108;

    public const int Code000403 = 520094723;

    public const int Code00440B = 520111115;

    public const int Code0144E8 = 520176872;

    public const int Code000404 = 520094724;

    public const int Code0144E0 = 520176864;

    public const int Code0004FD = 520094973;

    public const int Code000405 = 520094725;

    public const int Code004601 = 520111617;
}
