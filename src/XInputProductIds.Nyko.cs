/// <summary>
/// Holds seven int codes in block 0x14; each is 0x14000000 plus a low part, and none uses 0x008201
/// or 0x010202.
/// </summary>
internal class StatusBlock14
{
    public const int Code01 = 0x14000000; // 335544320
    public const int Code02 = 0x140044FC; // 335561980
    public const int Code03 = 0x14000403; // 335545347
    public const int Code04 = 0x14000402; // 335545346
    public const int Code05 = 0x140044FE; // 335561982
    public const int Code06 = 0x140004FD; // 335545597
    public const int Code07 = 0x14000401; // 335545345
}
