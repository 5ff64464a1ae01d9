/// <summary>
/// Identifies an XInput library version, with zero meaning none.
/// </summary>
internal enum XInputVersion
{
    None = 0,
    XINPUT_9_1_0 = 1,
    XINPUT_1_1 = 2,
    XINPUT_1_2 = 3,
    XINPUT_1_3 = 4,
    XINPUT_1_4 = 5,
}
