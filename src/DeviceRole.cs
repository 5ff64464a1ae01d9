/// <summary>
/// Three-valued role marker; Unset is zero, the default for any new field.
/// </summary>
internal enum DeviceRole : int
{
    Unset = 0,
    Primary = 1,
    Secondary = 2,
}
