/// <summary>
/// Distinguishes a gamepad peripheral from a headset.
/// </summary>
internal enum PeripheralKind
{
    Gamepad = 0,
    Headset = 1,
}
