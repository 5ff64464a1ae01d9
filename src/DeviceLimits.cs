/// <summary>
/// Caps the number of devices at a fixed maximum of 100.
/// </summary>
internal static class DeviceLimits
{
    public const int MaxDevices = 100;
}
