/// <summary>
/// Byte-sized battery states, with Disconnected at zero and Unknown at 0xFF.
/// </summary>
internal enum BatteryType : byte {
    Disconnected = 0x00,
    Wired = 0x01,
    Alkaline = 0x02,
    Nimh = 0x03,
    Unknown = 0xFF
}
