/// <summary>
/// Rumble motor selection; Both equals 3, the bitwise OR of Weak and Strong.
/// </summary>
internal enum RumbleMode
{
    Off = 0x00,
    Weak = 0x01,
    Strong = 0x02,
    Both = 0x03
}
