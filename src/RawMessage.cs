/// <summary>
/// Query codes for a raw-input device; the values must match the Windows API exactly.
/// </summary>
internal enum RawMessage
{
  PreparsedData = 536870917, // 0x20000005
  DeviceName = 536870919, // 0x20000007
  DeviceInfo = 536870923, // 0x2000000B
}
