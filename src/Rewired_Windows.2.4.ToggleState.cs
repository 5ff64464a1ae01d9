
internal enum ToggleState
{
    Off = 0,
    On = 1
}
