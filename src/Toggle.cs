/// <summary>
/// Two-state switch in which Off is zero, so it is the default for a new value.
/// </summary>
internal enum Toggle {
    Off = 0,
    On = 1,
}
