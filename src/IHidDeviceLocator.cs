/*
 * Finds HID devices by path, or lists them, optionally filtered by path, by vendor id, or by
 * vendor plus product ids.
 */
using System.Collections.Generic;

internal interface IHidDeviceLocator
{
    bool ContainsDevice(string path);

    IHidDevice FindDevice(string path);

    IEnumerable<IHidDevice> EnumerateDevices();

    IEnumerable<IHidDevice> EnumerateDevices(string path);

    /// <summary>
    /// params lets callers pass any number of product ids after the vendor.
    /// </summary>
    IEnumerable<IHidDevice> EnumerateDevices(int vendorId, params int[] productIds);

    IEnumerable<IHidDevice> EnumerateDevices(int vendorId);
}
