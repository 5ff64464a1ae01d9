internal enum HidQueryType
{
    /// <summary>
    /// These query codes share the high bit 0x20000000 and differ only in the low bits.
    /// </summary>
    PreparsedData = 536870917, // 0x20000005
    DeviceName = 536870919, // 0x20000007
    DeviceInfo = 536870923, // 0x2000000B
}
