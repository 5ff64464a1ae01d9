using System;
using Rewired.HID.Drivers;

/// <summary>
/// An internal base class for HID controllers.
/// </summary>
internal abstract class JoystickBase : IDisposable, IInputDevice {

    /// <summary>
    /// The raw HID device.
    /// </summary>
    protected DeviceProfile hidDevice;

    /// <summary>
    /// The name of the product.
    /// </summary>
    protected readonly string productName;

    /// <summary>
    /// The path of the device.
    /// </summary>
    protected readonly string devicePath;

    /// <summary>
    /// The id of the vendor of the device.
    /// </summary>
    protected readonly int vendorId;

    /// <summary>
    /// The id of the product.
    /// </summary>
    protected readonly int productId;

    /// <summary>
    /// The hardware product Guid.
    /// </summary>
    protected readonly Guid productGuid;

    /// <summary>
    /// The deterministic hardware unique identifier Guid.
    /// </summary>
    protected readonly Guid instanceGuid;

    /// <summary>
    /// The device type.
    /// </summary>
    protected readonly Rewired.Windows.RawInput.DeviceType deviceType;

    /// <summary>
    /// The serial number.
    /// </summary>
    protected readonly string serialNumber;

    /// <summary>
    /// The HID device driver.
    /// </summary>
    protected HIDDeviceDriver driver;

    /// <summary>
    /// The extension.
    /// </summary>
    protected Rewired.Controller.Extension extension;

    /// <summary>
    /// The identifier of the device.
    /// </summary>
    protected readonly string identifier;

    private bool hasDisposed = false;

    public abstract void UpdateFinished();

    public abstract void Acquire();

    public abstract void Unacquire();

    public abstract bool IsAttached();

    /// <summary>
    /// Gets the raw HID device.
    /// </summary>
    public DeviceProfile Device { get { return hidDevice; } }

    /// <summary>
    /// Gets the name of the product.
    /// </summary>
    public string ProductName { get { return productName; } }

    /// <summary>
    /// Gets the path of the device.
    /// </summary>
    public string DevicePath { get { return devicePath; } }

    /// <summary>
    /// Gets the id of the vendor of the device.
    /// </summary>
    public int VendorId { get { return vendorId; } }

    /// <summary>
    /// Gets the id of the product.
    /// </summary>
    public int ProductId { get { return productId; } }

    /// <summary>
    /// Gets the hardware product Guid.
    /// </summary>
    public Guid ProductGuid { get { return productGuid; } }

    /// <summary>
    /// Gets the deterministic hardware unique identifier Guid.
    /// </summary>
    public Guid InstanceGuid { get { return instanceGuid; } }

    /// <summary>
    /// Gets the device type.
    /// </summary>
    public Rewired.Windows.RawInput.DeviceType DeviceType { get { return deviceType; } }

    /// <summary>
    /// Gets a value indicating whether the device is ready.
    /// </summary>
    public bool IsReady { get { return hidDevice.IsReady; } }

    /// <summary>
    /// Gets the name of the device.
    /// </summary>
    public string DeviceName { get { return hidDevice.DeviceName; } }

    /// <summary>
    /// Gets the identifier.
    /// </summary>
    public string Identifier { get { return identifier; } }

    /// <summary>
    /// Gets the device driver.
    /// </summary>
    public HIDDeviceDriver Driver { get { return driver; } }

    /// <summary>
    /// Gets the controller extension.
    /// </summary>
    public Rewired.Controller.Extension Extension { get { return extension; } }

    /// <summary>
    /// Gets whether the device is still running.
    /// </summary>
    public virtual bool IsRunning { get { return !hasDisposed; } }

    /// <summary>
    /// The constructor.
    /// </summary>
    /// <param name="hidDevice">Hid device.</param>
    public JoystickBase(DeviceProfile hidDevice) {
        this.hidDevice = hidDevice;

        // Usage page and usage are narrowed to ushort, the width of HID usage codes, before being
        // mapped to a device kind.
        this.deviceType = GetDeviceType((ushort)hidDevice.capabilities.UsagePage, (ushort)hidDevice.capabilities.Usage);

        this.productName = hidDevice.ReadProductName();
        // A null or empty name becomes "Unknown" so that ProductName and the identifier built
        // below always have a name to use.
        if (string.IsNullOrEmpty(productName)) productName = "Unknown";

        this.devicePath = hidDevice.DevicePath;

        this.vendorId = (int)hidDevice.attributes.VendorId;
        this.productId = (int)hidDevice.attributes.ProductId;
        // Unlike the product name, the serial number is kept exactly as read, with no fallback.
        this.serialNumber = hidDevice.ReadSerialNumber();
        this.productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(vendorId, productId);

        // The same device hash always yields the same Guid, so a device keeps its instance Guid
        // for as long as its hash stays unchanged.
        this.instanceGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(this.hidDevice.hash);

        // This must run last because it uses productGuid, productName and DeviceName, and
        // DeviceName reads hidDevice, which is assigned at the top.
        this.identifier = DeviceNameFormatter.GetOpaqueId(hidDevice, productGuid, productName, DeviceName);
    }

    /// <summary>
    /// Updates the device driver.
    /// </summary>
    public virtual void Update(Rewired.UpdateLoopType b) {
        // Until a subclass assigns a driver, Update does nothing.
        if (driver != null) {
            driver.Update(b);
        }
    }

    /// <summary>
    /// Cleanup.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        // Once resources have been released, the finalizer is skipped so cleanup never runs a
        // second time.
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Called by the garbage collector when the controller is being destroyed.
    /// </summary>
    ~JoystickBase() {
        Dispose(false);
    }

    /// <summary>
    /// Override this to release resources.
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing) {
        // Repeated calls return here, so the driver and device are disposed at most once.
        if (hasDisposed) return;

        // On the finalizer path, driver and hidDevice are left untouched because they may already
        // have been finalized, but IsRunning still turns false.
        if (disposing) {
            if (driver != null) driver.Dispose();
            if (hidDevice != null) hidDevice.Dispose();
        }

        hasDisposed = true;
    }

    private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usagePage, ushort usage) {
        // Any page other than 1 yields Unknown, whatever the usage value is.
        if(usagePage != 1) return Rewired.Windows.RawInput.DeviceType.Unknown; // Generic desktop

        switch(usage) {
            case 2:
                return Rewired.Windows.RawInput.DeviceType.Mouse;
            case 4:
                return Rewired.Windows.RawInput.DeviceType.Joystick;
            case 5:
                return Rewired.Windows.RawInput.DeviceType.Gamepad;
            case 6:
                return Rewired.Windows.RawInput.DeviceType.Keyboard;
            case 8:
                return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
            default:
                return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
    }
}
