/// <summary>
/// Bit flags in which NoDownload takes the sign bit of the int.
/// </summary>
[System.FlagsAttribute]
internal enum DownloadModeFlags : int {
    Solo = 1,
    NoDownload = -2147483648,
    None = 0,
}
