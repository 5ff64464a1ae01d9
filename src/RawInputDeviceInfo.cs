/*
 * Holds the identity of a HID device. The base constructor receives the raw info, name and handle.
 * Vendor, product, version, usage page and usage are then read from the HidInfo part of the same
 * RawDeviceInfo and kept in plain settable properties.
 */
using System;

internal class RawInputDeviceInfo : HidDeviceBase2 {
    private int _vendorId;
    private int _productId;
    private int _versionNumber;
    private ConfigSettings _usagePage;
    private ConfigOptions _usage;

    /// <summary>
    /// Leaves all five fields at their default zero values, so callers can fill the properties
    /// later.
    /// </summary>
    public RawInputDeviceInfo() {
    }

    internal RawInputDeviceInfo(ref RawDeviceInfo rawDeviceInfo, string deviceName, IntPtr deviceHandle) : base(ref rawDeviceInfo, deviceName, deviceHandle) {
        VendorId = rawDeviceInfo.HidInfo.VendorId;
        ProductId = rawDeviceInfo.HidInfo.ProductId;
        VersionNumber = rawDeviceInfo.HidInfo.VersionNumber;
        UsagePage = rawDeviceInfo.HidInfo.UsagePage;
        Usage = rawDeviceInfo.HidInfo.Usage;
    }

    public int VendorId {
        get { return _vendorId; }
        set { _vendorId = value; }
    }

    public int ProductId {
        get { return _productId; }
        set { _productId = value; }
    }

    public int VersionNumber {
        get { return _versionNumber; }
        set { _versionNumber = value; }
    }

    public ConfigSettings UsagePage {
        get { return _usagePage; }
        set { _usagePage = value; }
    }

    public ConfigOptions Usage {
        get { return _usage; }
        set { _usage = value; }
    }
}
