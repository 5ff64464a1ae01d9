/// <summary>
/// Int constants, each Base (0x01000000) plus an offset below 0x01000000, so every value keeps 0x01
/// as its top byte.
/// </summary>
internal class PlatformIds01
{
    public const int Base = 16777216;
    public const int Axis3 = 16812545;
    public const int Axis14 = 17011202;
    public const int Axis15 = 17043971;
    public const int Axis16 = 16861700;
    public const int Button20 = 16794631;
    public const int Button21 = 16780290;
    public const int Direction14 = 16829676;
    public const int Button6 = 16784387;
    /// <summary>
    /// Button22, 26, 20, 25 and 23 take the consecutive offsets Base + 17413 through 17417 in that
    /// order.
    /// </summary>
    public const int Button22 = 16794629;
    public const int Button23 = 16794633;
    public const int Button24 = 16780289;
    public const int Button25 = 16794632;
    /// <summary>
    /// SystemButton1, 2 and 3 sit at Base + 1277, 17660 and 17662, the same offsets every
    /// PlatformIds class uses.
    /// </summary>
    public const int SystemButton2 = 16794876;
    public const int Direction15 = 17286372;
    public const int SystemButton3 = 16794878;
    public const int SystemButton1 = 16778493;
    public const int Direction16 = 17028320;
    public const int Axis12 = 16796676;
    public const int Direction17 = 16829668;
    public const int Direction18 = 17286380;
    public const int Button26 = 16794630;
    public const int Button10 = 16795137;
}
