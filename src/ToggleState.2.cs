/// <summary>
/// Two-state switch; Disabled is 0 and so is the default value.
/// </summary>
internal enum ToggleState
{
    Disabled = 0,
    Enabled = 1
}
