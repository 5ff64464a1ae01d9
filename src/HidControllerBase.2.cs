using System;
using Rewired.Utils;
using Rewired.Windows.RawInput;

/// <summary>
/// Internal class - not for public use.
/// Base class for HID controllers.
/// </summary>
internal abstract class HidControllerBase : IDisposable, IInputDevice {

    #region Privates

    /// <summary>
    /// Generic desktop usage page; devices on any other page map to DeviceType.Unknown.
    /// </summary>
    private const ushort HID_USAGE_PAGE_GENERIC = 1;
    private const ushort HID_USAGE_GENERIC_MOUSE = 2;
    private const ushort HID_USAGE_GENERIC_JOYSTICK = 4;
    private const ushort HID_USAGE_GENERIC_GAMEPAD = 5;
    private const ushort HID_USAGE_GENERIC_KEYBOARD = 6;
    private const ushort HID_USAGE_GENERIC_MULTI_AXIS_CONTROLLER = 8;

    protected IHidDevice hidDevice;

    protected readonly int vendorId;
    protected readonly int productId;

    protected readonly System.Guid productGuid;
    protected readonly System.Guid pathHashGuid;
    protected readonly DeviceType deviceType;

    protected readonly string deviceProductName;

    /// <summary>
    /// May be null; ProcessUpdate and DisposeCore both check for null before use.
    /// </summary>
    protected Rewired.HID.Drivers.HIDDeviceDriver driver;
    protected Rewired.Controller.Extension controllerExtension;

    private string _deviceTypeName;
    private string _descriptiveName;
    private bool _isDescriptiveNameSet;
    private bool _isDisposed;
    #endregion

    #region Abstract Methods

    public abstract void Initialize();

    public abstract void Poll();

    public abstract void Reset();

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the HID device.
    /// Internal property - not for public use.
    /// </summary>
    public IHidDevice DeviceInfo {
        get {
            return this.hidDevice;
        }
    }

    /// <summary>
    /// Gets the device type name.
    /// Internal property - not for public use.
    /// </summary>
    public string DeviceName {
        get {
            // Cached only when non-empty; the fallback "Unknown" is also cached, so the device is
            // queried at most once after a name is found.
            if(!string.IsNullOrEmpty(_deviceTypeName)) return _deviceTypeName;
            _deviceTypeName = this.hidDevice.GetDeviceTypeName();
            if(string.IsNullOrEmpty(_deviceTypeName)) _deviceTypeName = "Unknown";
            return _deviceTypeName;
        }
    }

    /// <summary>
    /// Gets the HID vendor identifier.
    /// Internal property - not for public use.
    /// </summary>
    public int VendorId {
        get {
            return this.vendorId;
        }
    }

    /// <summary>
    /// Gets the HID product identifier.
    /// Internal property - not for public use.
    /// </summary>
    public int ProductId {
        get {
            return this.productId;
        }
    }

    /// <summary>
    /// Gets the Instance Guid.
    /// Internal property - not for public use.
    /// </summary>
    public System.Guid InstanceGuid {
        get {
            return productGuid;
        }
    }

    /// <summary>
    /// Gets the Guid made from the device path.
    /// Internal property - not for public use.
    /// </summary>
    public System.Guid ClassGuid {
        get {
            return pathHashGuid;
        }
    }

    /// <summary>
    /// Gets the device type.
    /// Internal property - not for public use.
    /// </summary>
    public DeviceType RawDeviceType {
        get {
            return deviceType;
        }
    }

    /// <summary>
    /// Gets whether the HID device is connected.
    /// Internal property - not for public use.
    /// </summary>
    public bool IsConnected {
        get {
            return this.hidDevice.IsConnected;
        }
    }

    /// <summary>
    /// Gets the manufacturer name.
    /// Internal property - not for public use.
    /// </summary>
    public string ManufacturerName {
        get {
            return this.hidDevice.ManufacturerName;
        }
    }

    /// <summary>
    /// Gets the descriptive name of the device.
    /// Internal property - not for public use.
    /// </summary>
    public string ProductName {
        get {
            // A separate flag is used because the looked-up name may be null, and a null result is
            // cached as well.
            if(_isDescriptiveNameSet) return _descriptiveName;
            // Reads DeviceName and ManufacturerName, so it can trigger the device type name
            // lookup.
            _descriptiveName = ControllerBlacklist.GetProductName(this.hidDevice, this.productGuid, this.DeviceName, this.ManufacturerName);
            _isDescriptiveNameSet = true;
            return _descriptiveName;
        }
    }

    public Rewired.HID.Drivers.HIDDeviceDriver HidDriver {
        get {
            return driver;
        }
    }

    public Rewired.Controller.Extension ControllerExtension {
        get {
            return controllerExtension;
        }
    }

    public virtual bool IsSupported {
        get {
            // Becomes false once DisposeCore has run on this base class.
            return !_isDisposed;
        }
    }
    #endregion

    #region Constructors

    /// <summary>
    /// Creates an instance.
    /// Internal constructor - not for public use.
    /// </summary>
    /// <param name="hidDevice">The HID device.</param>
    public HidControllerBase(IHidDevice hidDevice) {
        this.hidDevice = hidDevice;
        // Usage page and usage are narrowed to ushort before mapping to a device type.
        this.deviceType = DeviceUsagePageUsage_To_DeviceType((ushort)hidDevice.RawDeviceInfo.UsagePage, (ushort)hidDevice.RawDeviceInfo.Usage);
        this.vendorId = hidDevice.Attributes.VendorId;
        this.productId = hidDevice.Attributes.ProductId;
        this.deviceProductName = hidDevice.GetDeviceInfoForDescription();
        // Built from vendor and product IDs only, so identical models share this Guid.
        this.productGuid = MiscTools.CreateHIDProductGuid(this.vendorId, this.productId);
        // Hashed from the device path, so it differs per attached device and port.
        this.pathHashGuid = MiscTools.CreateGuidHashSHA1(this.hidDevice.DevicePath);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Updates the driver.
    /// Internal method - not for public use.
    /// </summary>
    /// <param name="updateLoop">The update loop type.</param>
    public virtual void ProcessUpdate(Rewired.UpdateLoopType updateLoop) {
        if (driver != null) driver.Update(updateLoop);
    }

    #endregion

    #region Private Methods

    #region IDisposable Pattern

    public void Dispose() {
        this.DisposeCore(true);
        // Disposal already happened, so the finalizer is not needed.
        System.GC.SuppressFinalize(this);
    }

    ~HidControllerBase() {
        // Finalizer path passes false, so the driver and HID device are not disposed here.
        this.DisposeCore(false);
    }

    protected virtual void DisposeCore(bool disposing) {
        if(_isDisposed) return;
        if(disposing) {
            // Driver is disposed before the HID device it reads from.
            if(driver != null) driver.Dispose();
            if(hidDevice != null) hidDevice.Dispose();
        }
        // Set even when disposing is false, so a later Dispose call does nothing.
        _isDisposed = true;
    }

    private static DeviceType DeviceUsagePageUsage_To_DeviceType(ushort usagePage, ushort usage) {
        if(usagePage != HID_USAGE_PAGE_GENERIC) return DeviceType.Unknown;
        switch(usage) {
            case HID_USAGE_GENERIC_JOYSTICK:
            return DeviceType.Joystick;
            case HID_USAGE_GENERIC_GAMEPAD:
            return DeviceType.Gamepad;
            case HID_USAGE_GENERIC_KEYBOARD:
            return DeviceType.Keyboard;
            case HID_USAGE_GENERIC_MOUSE:
            return DeviceType.Mouse;
            case HID_USAGE_GENERIC_MULTI_AXIS_CONTROLLER:
            return DeviceType.MultiAxisController;
            default:
            return DeviceType.Unknown;
        }
    }
    #endregion

    #endregion
}
