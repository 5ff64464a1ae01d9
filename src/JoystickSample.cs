/*
 * Sequential joystick reading: a device slot, X and Y floats and a pressed state.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct JoystickSample {
	public DeviceSlot Device;
	public float X;
	public float Y;
	public bool Pressed;
}
