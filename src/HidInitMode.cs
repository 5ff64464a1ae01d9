/// <summary>
/// HID connection kinds; Unknown is zero, the default for an unset value.
/// </summary>
internal enum HidInitMode
{
    Unknown = 0,
    USB = 1,
    Bluetooth = 2,
}
