/*
 * Packed 20-byte record that pairs a DeviceStateBlock2 descriptor with an int count.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 20)]
internal struct DeviceRecord2
{
  public DeviceStateBlock2 Descriptor;
  public int Count;
}
