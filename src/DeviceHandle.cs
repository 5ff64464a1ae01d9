/// <summary>
/// Byte-sized device selector in which 0xFF means any device, and slots One to Four map to 0
/// through 3.
/// </summary>
internal enum DeviceHandle : byte {
    Any = 0xFF,
    One = 0x00,
    Two = 0x01,
    Three = 0x02,
    Four = 0x03,
}
