/// <summary>
/// HID usage pages that the Raw Input source registers for.
/// </summary>
internal enum DeviceUsagePage : ushort
{
    Undefined = 0,
    GenericDesktop = 1,
    Consumer = 12
}
