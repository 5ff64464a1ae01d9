/// <summary>
/// The other part of ControllerBase: the prefix of the hash key of a device that has no path (any fixed
/// text serves, since the device's hash code follows it).
/// </summary>
abstract partial class ControllerBase {
    private static readonly string HashKeyPrefix = "WindowsGamingInput";
}
