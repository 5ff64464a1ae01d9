/// <summary>
/// Holds integer constants named by their own hexadecimal values, every name beginning 1F, so each
/// value lies between 520093696 and 536870911.
/// </summary>
internal class CodeBlock1F
{
    /// <summary>
    /// 0x1F000000 = 31 × 16777216 = 520093696. Each other value here is this plus the low 24 bits
    /// its name spells.
    /// </summary>
    public const int Code1F000000 = 520093696;

    public const int Code1F008201 = 520126977;

    public const int Code1F010202 = 520159746;

    public const int Code1F004409 = 520111113;

    public const int Code1F000407 = 520094727;

    public const int Code1F004408 = 520111112;

    public const int Code1F000402 = 520094722;

    public const int Code1F0044FC = 520111356;

    public const int Code1F00C4E4 = 520144100;

    public const int Code1F00440C = 520111116;

    public const int Code1F000401 = 520094721;

    public const int Code1F000406 = 520094726;

    public const int Code1F00440A = 520111114;

    public const int Code1F0044FE = 520111358;

    public const int Code1F00C4EC = 520144108;

    public const int Code1F000403 = 520094723;

    public const int Code1F00440B = 520111115;

    public const int Code1F0144E8 = 520176872;

    public const int Code1F000404 = 520094724;

    public const int Code1F0144E0 = 520176864;

    public const int Code1F0004FD = 520094973;

    public const int Code1F000405 = 520094725;

    /// <summary>
    /// 520093696 + 0x4601 (17921) = 520111617, which is exactly 16777216 more than Code1E004601.
    /// </summary>
    public const int Code1F004601 = 520111617;
}
