/// <summary>
/// Holds one constant, a default capacity of 100.
/// </summary>
internal static class DeviceLimits
{
    public const int DefaultCapacity = 100;
}
