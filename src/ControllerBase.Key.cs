/// <summary>
/// Written for the build: the other part of ControllerBase, not in the first commit, held the prefix of the
/// hash key of a device that has no path (its value is not in the tree; any fixed text serves, since the
/// device's hash code follows it).
/// </summary>
abstract partial class ControllerBase {
    private static readonly string HashKeyPrefix = "WindowsGamingInput";
}
