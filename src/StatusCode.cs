/// <summary>
/// Three status codes that share the 0x20000000 prefix and differ only in their low digits.
/// </summary>
internal enum StatusCode {
    PreparsedData = 0x20000005,

    DeviceName = 0x20000007,

    DeviceInfo = 0x2000000B,
}
