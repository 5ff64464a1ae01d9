/// <summary>
/// The high byte holds the major level and the next the minor, e.g. 0xB100 is 11.1.
/// </summary>
internal enum DirectXFeatureLevel
{
    Level_9_1 = 37120, // 0x00009100
    Level_9_2 = 37376, // 0x00009200
    Level_9_3 = 37632, // 0x00009300
    Level_10_0 = 40960, // 0x0000A000
    Level_10_1 = 41216, // 0x0000A100
    Level_11_0 = 45056, // 0x0000B000
    Level_11_1 = 45312, // 0x0000B100
}
