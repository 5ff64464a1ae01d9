/*
 * Pairs a DeviceIdentity with a DeviceEntry. IsValid requires both to be non-null, and
 * ExtractDeviceInstances collects the entries of valid pairs in list order.
 */
using System.Collections.Generic;

internal partial class DirectInputManager
{
	class DeviceInfo
	{
		public DeviceIdentity Joystick;
		public DeviceEntry DeviceInstance;

		public bool IsValid
		{ 
			get
			{
				return
					Joystick != null &&
					DeviceInstance != null;
			} 
		}

		public DeviceInfo(DeviceIdentity joystick, DeviceEntry deviceInstance)
		{
			Joystick = joystick;
			DeviceInstance = deviceInstance;
		}

		public static List<DeviceEntry> ExtractDeviceInstances(List<DeviceInfo> devices)
		{
			if (devices == null)
			{
				return new List<DeviceEntry>();
			}
			List<DeviceEntry> result;
			result = new List<DeviceEntry>();
			for (int i = 0; i < devices.Count; i++)
			{
				// Invalid pairs are skipped, so the result can be shorter than the input.
				if (devices[i].IsValid)
				{
					result.Add(devices[i].DeviceInstance);
				}
			}
			return result;
		}
	}
}
