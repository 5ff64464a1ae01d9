/*
 * Represents a raw-input HID device. On top of the name, handle and kind kept by the base class,
 * it stores the vendor, product and version numbers plus the usage page and usage. The internal
 * constructor fills all five from the Hid part of a DeviceDetails record, while the public
 * constructor and setters let callers build or adjust an instance by hand.
 */
using System;

internal class HidDevice : InputDevice {
    private int vendorId;

    private int productId;

    private int versionNumber;

    private DeviceUsagePage usagePage;

    private DeviceUsage usage;

    public HidDevice() {
    }

    public int VendorId {
        get {
            return vendorId;
        }
        set {
            vendorId = value;
        }
    }

    public int ProductId {
        get {
            return productId;
        }
        set {
            productId = value;
        }
    }

    public int VersionNumber {
        get {
            return versionNumber;
        }
        set {
            versionNumber = value;
        }
    }

    public DeviceUsagePage UsagePage {
        get {
            return usagePage;
        }
        set {
            usagePage = value;
        }
    }

    public DeviceUsage Usage {
        get {
            return usage;
        }
        set {
            usage = value;
        }
    }

    /// <summary>
    /// The base constructor runs first, so Name, Handle and Kind are set before the HID fields are
    /// copied. The details are only read here, never changed.
    /// </summary>
    internal HidDevice(ref DeviceDetails rawDeviceInfo, string deviceName, IntPtr deviceHandle)
        : base(ref rawDeviceInfo, deviceName, deviceHandle) {
        VendorId = rawDeviceInfo.Hid.VendorId;
        ProductId = rawDeviceInfo.Hid.ProductId;
        VersionNumber = rawDeviceInfo.Hid.VersionNumber;
        UsagePage = rawDeviceInfo.Hid.UsagePage;
        Usage = rawDeviceInfo.Hid.Usage;
    }
}
