/// <summary>
/// Holds integer constants whose names spell their values in hexadecimal, every name beginning 1E,
/// so each lies between 503316480 and 520093695.
/// </summary>
internal class CodeBlock1E
{
    public const int Code1E000000 = 503316480;

    public const int Code1E008201 = 503349761;

    public const int Code1E010202 = 503382530;

    /// <summary>
    /// The low part is 0x18203 = 98819, so the value is 503316480 + 98819 = 503415299.
    /// </summary>
    public const int Code1E018203 = 503415299;

    public const int Code1E00C4E4 = 503366884;

    public const int Code1E000404 = 503317508;

    public const int Code1E00440B = 503333899;

    public const int Code1E0144E0 = 503399648;

    public const int Code1E004408 = 503333896;

    public const int Code1E00440C = 503333900;

    /// <summary>
    /// Code1E004407 through Code1E00440D form a consecutive run, 503333895 to 503333901, and this
    /// is its last member.
    /// </summary>
    public const int Code1E00440D = 503333901;

    public const int Code1E000401 = 503317505;

    public const int Code1E00C4EC = 503366892;

    public const int Code1E0144E8 = 503399656;

    public const int Code1E000402 = 503317506;

    public const int Code1E004407 = 503333895;

    public const int Code1E000403 = 503317507;

    public const int Code1E0044FC = 503334140;

    public const int Code1E00440A = 503333898;

    public const int Code1E004409 = 503333897;

    public const int Code1E000406 = 503317510;

    public const int Code1E000405 = 503317509;

    public const int Code1E0044FE = 503334142;

    public const int Code1E0004FD = 503317757;

    public const int Code1E004601 = 503334401;
}
