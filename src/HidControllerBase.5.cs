/*
 * Wraps a HID device handle for use as a controller. The constructor reads the device's identity
 * once: its type from usage page and usage, its name, IDs, serial number, two GUIDs and a
 * description key. These values go into readonly fields behind getters. Subclasses supply
 * acquiring, releasing, attach checks and end-of-update handling, while Update forwards to the
 * driver when one is set. Dispose runs once, releasing the driver before the device handle, and
 * afterwards IsActive reports false.
 */
using System;
using Rewired;
using Rewired.Windows.RawInput;

internal abstract class HidControllerBase : System.IDisposable, IControllerUpdate {

    protected ControllerMap DeviceRef;
    protected readonly string ProductNameBacking;
    protected readonly string InstancePathBacking;
    protected readonly int VendorIdBacking;
    protected readonly int ProductIdBacking;
    protected readonly System.Guid ProductGuidBacking;
    protected readonly System.Guid Sha1GuidBacking;
    protected readonly DeviceType RawDeviceTypeBacking;
    protected readonly string SerialNumber;
    /// <summary>
    /// Stays null until a subclass assigns it, and Update and Dispose skip it while null.
    /// </summary>
    protected Rewired.HID.Drivers.HIDDeviceDriver DriverBacking;
    protected Controller.Extension ExtensionBacking;
    protected readonly string DeviceKeyBacking;
    /// <summary>
    /// Set by Dispose so that later calls return early, and read by IsActive.
    /// </summary>
    bool _isDisposed;

    #region Abstract Methods

    public abstract void UpdateFinished();
    public abstract void Acquire();
    public abstract void Unacquire();
    public abstract bool IsAttached();

    #endregion

    #region Properties

    public ControllerMap Device { get { return DeviceRef; } }
    public string ProductName { get { return ProductNameBacking; } }
    public string InstancePath { get { return InstancePathBacking; } }
    public int VendorId { get { return VendorIdBacking; } }
    public int ProductId { get { return ProductIdBacking; } }
    public Guid ProductGuid { get { return ProductGuidBacking; } }
    public Guid Sha1Guid { get { return Sha1GuidBacking; } }
    public DeviceType RawDeviceType { get { return RawDeviceTypeBacking; } }
    /// <summary>
    /// Both read the live handle on each call rather than a value cached at construction.
    /// </summary>
    public bool IsConnected { get { return DeviceRef.IsConnected; } }
    public string DevicePath { get { return DeviceRef.DevicePath; } }
    public string DeviceKey { get { return DeviceKeyBacking; } }

    public Rewired.HID.Drivers.HIDDeviceDriver Driver { get { return DriverBacking; } }
    public Controller.Extension ControllerExtension { get { return ExtensionBacking; } }

    public virtual bool IsActive { get { return !_isDisposed; } }

    #endregion

    #region Constructors

    public HidControllerBase(ControllerMap hidDevice) {
        this.DeviceRef = hidDevice;
        // For example, usage page 1 with usage 5 yields Gamepad.
        this.RawDeviceTypeBacking = GetDeviceType((ushort)hidDevice.Capabilities.UsagePage, (ushort)hidDevice.Capabilities.Usage);
        this.ProductNameBacking = hidDevice.ReadProductName();
        // A null or empty name becomes "Unknown", so the device key built below always gets a
        // non-empty name.
        if(string.IsNullOrEmpty(ProductNameBacking)) ProductNameBacking = "Unknown";

        this.InstancePathBacking = hidDevice.InstancePath;
        this.VendorIdBacking = hidDevice.Attributes.VendorId;
        this.ProductIdBacking = hidDevice.Attributes.ProductId;
        this.SerialNumber = hidDevice.ReadSerialNumber();

        // This product GUID uses the vendor and product IDs.
        this.ProductGuidBacking = Rewired.Utils.MiscTools.CreateHIDProductGuid(VendorIdBacking, ProductIdBacking);

        // Hashes the per-device DeviceId, so it differs between two units of one product, unlike
        // ProductGuidBacking.
        this.Sha1GuidBacking = Rewired.Utils.MiscTools.CreateGuidHashSHA1(DeviceRef.DeviceId);

        // Must come after the name and product GUID are assigned, since both feed the key.
        this.DeviceKeyBacking = ControllerInfoFormatter.CreateExtendedDeviceDescriptionString(
            hidDevice, ProductGuidBacking, ProductNameBacking, DevicePath);
    }

    #endregion

    #region Public Methods

    public virtual void Update(UpdateLoopType updateLoop) {
        if(DriverBacking != null) DriverBacking.Update(updateLoop);
    }

    #endregion

    #region IDisposable Implementation

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~HidControllerBase() {
        Dispose(false);
    }

    /// <summary>
    /// With disposing false (finalizer path) only the flag is set, and managed objects are not
    /// touched.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if(_isDisposed) return;
        if(disposing) {
            if(DriverBacking != null) DriverBacking.Dispose();
            if(DeviceRef != null) DeviceRef.Dispose();
        }
        _isDisposed = true;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Any usage page other than 1, or any unlisted usage, yields Unknown.
    /// </summary>
    static DeviceType GetDeviceType(ushort usage_page, ushort usage) {
        if(usage_page == 1)
            switch(usage) {
                case 2: return DeviceType.Mouse;
                case 4: return DeviceType.Joystick;
                case 5: return DeviceType.Gamepad;
                case 6: return DeviceType.Keyboard;
                case 8: return DeviceType.MultiAxisController;
                default: return DeviceType.Unknown;
            }
        return DeviceType.Unknown;
    }

    #endregion
}
