/// <summary>
/// Holds integer constants whose names spell their values in hexadecimal, and every name begins
/// with 03, so each value lies between 50331648 and 67108863.
/// </summary>
internal class CodeBlock03
{
    /// <summary>
    /// This constant has its low 24 bits clear, 0x03000000 = 3 × 16777216 = 50331648, and each
    /// other value here is this plus the low part its name shows, as 50331648 + 0xC02 (3074) =
    /// 50334722 for Code03000C02.
    /// </summary>
    public const int Code03000000 = 50331648;

    public const int Code03045205 = 50614789;

    public const int Code03014A06 = 50416134;

    public const int Code03039203 = 50565635;

    public const int Code03020204 = 50463236;

    public const int Code03008A01 = 50366977;

    public const int Code03010202 = 50397698;

    public const int Code030144E8 = 50414824;

    public const int Code0307C4EC = 50840812;

    public const int Code03005C05 = 50355205;

    public const int Code030044FE = 50349310;

    public const int Code0300CCE4 = 50384100;

    public const int Code03005C04 = 50355204;

    public const int Code0303D4E0 = 50582752;

    public const int Code03000C02 = 50334722;

    public const int Code030144E0 = 50414816;

    public const int Code03004C06 = 50351110;

    public const int Code0300CCEC = 50384108;

    public const int Code030244E4 = 50480356;

    public const int Code03004C07 = 50351111;

    public const int Code03000C01 = 50334721;

    public const int Code030244EC = 50480364;

    public const int Code030044FC = 50349308;

    public const int Code030004FD = 50332925;

    public const int Code0307C4E4 = 50840804;

    public const int Code03000C03 = 50334723;

    /// <summary>
    /// Only the top byte separates this from Code07004601: 117458433 − 50349569 = 67108864, which
    /// is 4 × 16777216.
    /// </summary>
    public const int Code03004601 = 50349569;
}
