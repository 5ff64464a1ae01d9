/// <summary>
/// Device enumeration filter bits; AllDevices is zero, so it sets no bit.
/// </summary>
[System.FlagsAttribute]
internal enum DeviceEnumFlags : int {
    AllDevices = 0,
    AttachedOnly = 1,
    ForceFeedback = 256,
    IncludeAliases = 65536,
    IncludePhantoms = 131072,
    IncludeHidden = 262144,
}
