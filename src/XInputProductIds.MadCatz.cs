/// <summary>
/// Groups five int codes that share top byte 0x0E; Code01 is that byte with zero low bits.
/// </summary>
internal class StatusBlock0E
{
    public const int Code01 = 0x0E000000; // 234881024
    public const int Code02 = 0x0E008201; // 234914305
    public const int Code03 = 0x0E010202; // 234947074
    public const int Code04 = 0x0E024203; // 235028995
    public const int Code05 = 0x0E004601; // 234898945
}
