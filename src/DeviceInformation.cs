/*
 * Device description with sequential layout and 2-byte packing, so field order and alignment
 * follow native memory.
 */
using Rewired.Libraries.SharpDX.XInput;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct DeviceInformation
{
    public DeviceType XInputKind;

    public DeviceSubtype SubType;

    public DeviceSnapshot Snapshot;

    public DeviceCaps Caps;

    public UshortPair Details;
}
