/// <summary>
/// On is 1 and Off is 0, so a default ToggleState is Off.
/// </summary>
internal enum ToggleState
{
    On = 1,
    Off = 0
}
