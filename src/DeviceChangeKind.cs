/// <summary>
/// The Windows version that DeviceChangeConverter.ToWindowsVersion reads from a version number.
/// </summary>
internal enum DeviceChangeKind
{
    Unknown = 0,
    Windows7 = 7,
    Windows8 = 8,
}
