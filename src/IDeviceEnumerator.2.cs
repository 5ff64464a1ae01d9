/*
 * Looks up HID devices by path, or enumerates them: all of them, or filtered by path, by vendor
 * ID, or by vendor plus product IDs.
 */
using System.Collections.Generic;

	internal interface IDeviceEnumerator {
		bool ContainsDevicePath(string path);
		HidDeviceBase GetDeviceByPath(string path);
		IEnumerable<HidDeviceBase> EnumerateDevices();
		IEnumerable<HidDeviceBase> EnumerateDevices(string path);
		IEnumerable<HidDeviceBase> EnumerateDevices(int vendorId, params int[] productIds);
		IEnumerable<HidDeviceBase> EnumerateDevices(int vendorId);
	}
