/*
 * Capability record for an XInput controller, packed to 2-byte alignment so its fields line up
 * with the native layout.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct ControllerCapabilities
{
	public Rewired.Libraries.SharpDX.XInput.DeviceType DeviceKind;
	public Rewired.Libraries.SharpDX.XInput.DeviceSubType DeviceSubKind;
	public GamepadState Gamepad;
	public VibrationState Vibration;
	/// <summary>
	/// Part of the marshalled layout; removing it would change the struct's size.
	/// </summary>
	public PayloadBlock Reserved;
}
