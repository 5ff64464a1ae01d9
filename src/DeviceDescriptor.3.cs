/*
 * Puts a device kind, capabilities, timestamp, payload and status into one sequential layout, with
 * fields aligned to 2-byte boundaries.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct DeviceDescriptor
{
    public Rewired.Libraries.SharpDX.XInput.DeviceType Kind;
    public DeviceCapabilities Options;
    public InputTimestamp Timestamp;
    public ReportPayload Payload;
    public ControllerStatus Status;
}
