/*
 * Holds one device's type, category, capability, gamepad and vibration records, laid out in order
 * with at most two-byte alignment.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct DeviceInfoBlock
{
    public Rewired.Libraries.SharpDX.XInput.DeviceType DeviceType;
    public DeviceSubKind Category;
    public VoiceCapabilities Descriptor;
    public GamepadData Details;
    public VibrationData Extra;
}
