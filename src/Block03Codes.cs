/// <summary>
/// Integer codes that share the top byte 0x03. Each one is the 0x03000000 base held in Code000000
/// plus the six hex digits in its name. For example, Code045205 is 50331648 + 0x045205 (283141) =
/// 50614789. Shifting any value right by 24 gives 3, and masking it with 0x00FFFFFF gives back the
/// name's suffix, so no two constants here share a value.
/// </summary>
internal class Block03Codes {
    public const int Code000000 = 50331648;

    public const int Code045205 = 50614789;

    public const int Code014A06 = 50416134;

    public const int Code039203 = 50565635;

    public const int Code020204 = 50463236;

    public const int Code008A01 = 50366977;

    public const int Code010202 = 50397698;

    public const int Code0144E8 = 50414824;

    public const int Code07C4EC = 50840812;

    public const int Code005C05 = 50355205;

    public const int Code0044FE = 50349310;

    public const int Code00CCE4 = 50384100;

    public const int Code005C04 = 50355204;

    public const int Code03D4E0 = 50582752;

    public const int Code000C02 = 50334722;

    public const int Code0144E0 = 50414816;

    public const int Code004C06 = 50351110;

    public const int Code00CCEC = 50384108;

    public const int Code0244E4 = 50480356;

    public const int Code004C07 = 50351111;

    public const int Code000C01 = 50334721;

    public const int Code0244EC = 50480364;

    public const int Code0044FC = 50349308;

    public const int Code0004FD = 50332925;

    public const int Code07C4E4 = 50840804;

    public const int Code000C03 = 50334723;

    public const int Code004601 = 50349569;
}
