/*
 * Wraps a HID device mapping as a joystick source. The constructor reads the product name, vendor
 * and product IDs and serial number from the mapping once, classifies the device from its usage
 * page and usage, and derives a product GUID and a per-path instance GUID. Subclasses attach a
 * HIDDeviceDriver, which Update advances each loop, and they implement acquisition and
 * end-of-frame work. Disposal follows the standard dispose pattern: the driver and mapping are
 * released only on an explicit Dispose, and IsActive reports false afterwards.
 */
using Rewired;
using Rewired.Controller;
using Rewired.HID.Drivers;
using Rewired.Utils;
using Rewired.Windows.RawInput;
using System;

/// <summary>
/// Base class for any HID input device.
/// </summary>
internal abstract class BaseHIDInputDevice : IDisposable, IJoystickSource {

    /// <summary>
    /// The constructor dereferences this mapping at once, so it must be non-null; IsConnected and
    /// DisplayName forward to it.
    /// </summary>
    protected DeviceMapping device;

    protected readonly string productName;
    protected readonly string devicePath;
    protected readonly int vendorId;
    protected readonly int productId;
    protected readonly Guid productGuid;
    protected readonly Guid instanceGuid;
    protected readonly Rewired.Windows.RawInput.DeviceType deviceType;
    protected readonly string serialNumber;

    /// <summary>
    /// Left null here for subclasses to assign; Update and Dispose check it for null before use.
    /// </summary>
    protected HIDDeviceDriver hidDriver;

    protected Extension extension;
    protected readonly string identifier;

    private bool _isDisposed = false;

    public abstract void UpdateFinished();

    public abstract void Acquire();

    public abstract void Unacquire();

    public DeviceMapping Device { get { return device; } }
    public string ProductName { get { return productName; } }
    public int VendorId { get { return vendorId; } }
    public int ProductId { get { return productId; } }

    public Guid ProductGuid { get { return productGuid; } }
    public Guid InstanceGuid { get { return instanceGuid; } }
    public Rewired.Windows.RawInput.DeviceType DeviceType { get { return deviceType; } }

    public bool IsConnected { get { return device.IsConnected; } }
    public string DisplayName { get { return device.DisplayName; } }
    public string Identifier { get { return identifier; } }

    public HIDDeviceDriver HidDriver { get { return hidDriver; } }
    public Extension Extension { get { return extension; } }

    public virtual bool IsActive {
        get { return !_isDisposed; }
    }

    public BaseHIDInputDevice(DeviceMapping hidDevice) {
        this.device = hidDevice;

        // Determine device type
        deviceType = GetDeviceType((ushort)hidDevice.attributes.UsagePage, (ushort)hidDevice.attributes.Usage);

        // Get informational info
        productName = hidDevice.ReadProductName();
        // A null or empty name becomes "Unknown", so the identifier built below never gets an
        // empty product name.
        if(string.IsNullOrEmpty(productName)) productName = "Unknown";
        devicePath = hidDevice.hardwarePIDstring;
        vendorId = hidDevice.hidDeviceInfo.VendorId;
        productId = hidDevice.hidDeviceInfo.ProductId;
        serialNumber = hidDevice.ReadSerialNumber();

        productGuid = MiscTools.CreateHIDProductGuid(vendorId, productId);
        // Hashing the device path gives the same instance GUID each time the same path is wrapped,
        // while two units with equal vendor and product IDs still get different GUIDs.
        instanceGuid = MiscTools.CreateGuidHashSHA1(this.device.path);

        // Must run last because it needs the product GUID and name set above; DisplayName is read
        // from the mapping.
        identifier = DeviceStringFormatter.MakeControllerIdentifierString(hidDevice, productGuid, productName, DisplayName);
    }

    /// <summary>
    /// Updates the Controller. Deriving classes should call the base method first, then perform their own update.
    /// </summary>
    public virtual void Update(UpdateLoopType i) {
        if(hidDriver != null) hidDriver.Update(i);
    }

    #region Disposal

    /// <summary>
    /// Implements Dispose
    /// </summary>
    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Finalizer
    /// </summary>
    ~BaseHIDInputDevice() {
        Dispose(false);
    }

    /// <summary>
    /// Disposes the device.
    /// </summary>
    /// <param name="disposing">Is disposing.</param>
    protected virtual void Dispose(bool disposing) {
        // Makes repeated Dispose calls return without disposing the driver or mapping twice.
        if(_isDisposed) return;
        // When called from the finalizer (disposing false), the driver and mapping are left
        // untouched, since other managed objects may already have been finalized.
        if(disposing) {
            if(hidDriver != null) hidDriver.Dispose();
            if(device != null) device.Dispose();
        }
        _isDisposed = true;
    }

    #endregion

    /// <summary>
    /// Usage page 1 is the HID Generic Desktop page; e.g. page 1 with usage 5 gives Gamepad, while
    /// any other page or an unlisted usage such as 3 gives Unknown.
    /// </summary>
    private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usagePage, ushort usage) {
        // Generic desktop usage page
        if(usagePage == 1) {
            // determine by usage
            switch(usage) {
                case 2: return Rewired.Windows.RawInput.DeviceType.Mouse;
                case 4: return Rewired.Windows.RawInput.DeviceType.Joystick;
                case 5: return Rewired.Windows.RawInput.DeviceType.Gamepad;
                case 6: return Rewired.Windows.RawInput.DeviceType.Keyboard;
                case 8: return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
                default: break;
            }
        }

        // Unknown
        return Rewired.Windows.RawInput.DeviceType.Unknown;
    }
}
