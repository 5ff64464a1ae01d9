/// <summary>
/// Device type values; All is zero, so an unset value equals All.
/// </summary>
internal enum InputDeviceType
{
    All = 0,
    Device = 1,
    Pointer = 2,
    Keyboard = 3,
    GameControl = 4,
}
