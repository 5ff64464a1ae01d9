/// <summary>
/// Device type filter where Any is zero and Gamepad is one.
/// </summary>
internal enum DeviceTypeFilter
{
    Gamepad = 1,
    Any = 0
}
