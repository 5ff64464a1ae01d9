using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Exposes the device entries found by the USB scanner as HID devices.
/// </summary>
internal class ItemCatalog : ItemSourceBase
{
    /// <summary>
    /// Checks if a device with the given name exists.
    /// </summary>
    /// <param name="name">The name of the device.</param>
    /// <returns>True if the device exists, false otherwise.</returns>
    public bool HasEntry(string name)
    {
        // Asks the scanner on every call, so the answer reflects the devices currently known
        // rather than a cached list.
        return UsbDeviceScanner.HasDeviceNamed(name);
    }

    /// <summary>
    /// Gets the device with the given name.
    /// </summary>
    /// <param name="name">The name of the device.</param>
    /// <returns>The device with the given name.</returns>
    public IHidDevice FindEntry(string name)
    {
        return UsbDeviceScanner.FindDeviceByName(name);
    }

    /// <summary>
    /// Gets all available devices.
    /// </summary>
    /// <returns>An enumerable of all devices.</returns>
    public IEnumerable<IHidDevice> GetAllItems()
    {
        // Select with explicit type arguments upcasts each HidDevice to IHidDevice; the sequence
        // stays lazy, so the scanner is queried only when the caller enumerates, and again on each
        // enumeration.
        return UsbDeviceScanner.GetAllDeviceEntries().Select<HidDevice, IHidDevice>(device => device);
    }

    /// <summary>
    /// Gets all devices with the given name.
    /// </summary>
    /// <param name="name">The name of the device.</param>
    /// <returns>An enumerable of devices.</returns>
    public IEnumerable<IHidDevice> SearchItems(string name)
    {
        // Unlike FindEntry, this can yield several devices sharing one name, or none.
        return UsbDeviceScanner.EnumerateEntriesByName(name).Select<HidDevice, IHidDevice>(device => device);
    }

    /// <summary>
    /// Gets all devices attached to the given hub at the given ports.
    /// </summary>
    /// <param name="hub">The hub number.</param>
    /// <param name="ports">The port numbers.</param>
    /// <returns>An enumerable of devices.</returns>
    public IEnumerable<IHidDevice> LookupItems(int hub, params int[] ports)
    {
        // A call with no ports passes an empty array, not null, because of params; what an empty
        // port list matches is decided by the scanner.
        return UsbDeviceScanner.GetEntriesByHubPorts(hub, ports).Select<HidDevice, IHidDevice>(device => device);
    }

    /// <summary>
    /// Gets all devices attached to the given hub.
    /// </summary>
    /// <param name="hub">The hub number.</param>
    /// <returns>An enumerable of devices.</returns>
    public IEnumerable<IHidDevice> FetchItems(int hub)
    {
        return UsbDeviceScanner.GetEntriesByHub(hub).Select<HidDevice, IHidDevice>(device => device);
    }
}
