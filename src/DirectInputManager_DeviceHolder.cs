internal partial class DirectInputManager
{
	/// <summary>
	/// Holds one DeviceHandle in a public field that callers may reassign.
	/// </summary>
	class DeviceHolder
	{
		public DeviceHandle Device;

		public DeviceHolder(DeviceHandle sdxJoystick)
		{
			Device = sdxJoystick;
		}
	}
}
