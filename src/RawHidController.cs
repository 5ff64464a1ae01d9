/*
 * Base for joystick sources built on a raw HID device. The constructor reads the product name,
 * vendor and product IDs and serial number once, derives a device type from the HID usage page and
 * usage, and builds a product GUID, a path-hash GUID and a unique ID. Update forwards to the
 * driver when one is set, and Dispose releases the driver and the device once. Subclasses supply
 * acquire and unacquire, the attach check and end-of-update work.
 */
using System;
using Rewired.HID.Drivers;
using Rewired.Windows.RawInput;

internal abstract class RawHidController : IDisposable, IJoystickSource {
    /// <summary>
    /// The device.
    /// </summary>
    protected HidDevice HidDevice;

    // Product Info
    protected readonly string ProductNameValue;
    protected readonly string DevicePathValue;
    protected readonly int VendorIdValue;
    protected readonly int ProductIdValue;

    // IDs
    /// <summary>
    /// Hardware serial number.
    /// </summary>
    protected readonly string SerialNumber;
    /// <summary>
    /// Hash of the device path.
    /// </summary>
    protected readonly Guid PathGuid;
    /// <summary>
    /// Identifies the hardware.
    /// </summary>
    protected readonly Guid ProductGuidValue;
    /// <summary>
    /// Set once from CreateDeviceType; it is Unknown for any usage page other than Generic Desktop.
    /// </summary>
    protected readonly DeviceType deviceType;

    /// <summary>
    /// Not assigned in this class, so it stays null until a subclass sets it; Update and Dispose
    /// skip it while it is null.
    /// </summary>
    protected HIDDeviceDriver Driver2;
    protected Rewired.Controller.Extension ExtensionInstance;

    protected readonly string UniqueIdValue;

    /// <summary>
    /// Set at the end of Dispose(bool), so later calls return at once.
    /// </summary>
    private bool isDisposed;

    /// <summary>
    /// HID Generic Desktop usage page and its standard usages, compared against the device's
    /// reported page and usage.
    /// </summary>
    private const ushort GenericDesktopUsagePage = 0x1;
    private const ushort MouseUsage = 0x2;
    private const ushort JoystickUsage = 0x4;
    private const ushort GamepadUsage = 0x5;
    private const ushort KeyboardUsage = 0x6;
    private const ushort MultiAxisControllerUsage = 0x8;

    public HidDevice Device { get { return HidDevice; } }

    public string ProductName { get { return ProductNameValue; } }

    public string DevicePath { get { return DevicePathValue; } }

    public int VendorId { get { return VendorIdValue; } }

    public int ProductId { get { return ProductIdValue; } }

    public Guid ProductGuid { get { return ProductGuidValue; } }

    public Guid PathHashGuid { get { return PathGuid; } }

    public DeviceType DeviceType { get { return deviceType; } }

    public bool IsAcquired { get { return HidDevice.IsAcquired; } }

    public string InstancePath { get { return HidDevice.InstancePath; } }

    public string UniqueId { get { return UniqueIdValue; } }

    public HIDDeviceDriver Driver { get { return Driver2; } }

    public Rewired.Controller.Extension ControllerExtension { get { return ExtensionInstance; } }

    public virtual bool IsNotDisposed { get { return !isDisposed; } }

    public RawHidController(HidDevice hidDevice) {
        this.HidDevice = hidDevice;
        // The device's usage page and usage are narrowed to ushort to match the constants.
        this.deviceType = CreateDeviceType((ushort)hidDevice.info.usagePage, (ushort)hidDevice.info.usage);

        // Product and other info
        this.ProductNameValue = hidDevice.ReadProductName();
        if (string.IsNullOrEmpty(this.ProductNameValue)) this.ProductNameValue = "Unknown"; // ensure product name is never empty
        this.DevicePathValue = hidDevice.DevicePath;
        this.VendorIdValue = hidDevice.attributes.VendorId;
        this.ProductIdValue = hidDevice.attributes.ProductId;

        // IDs
        this.SerialNumber = hidDevice.ReadSerialNumber();

        // Depends only on the vendor and product IDs, so two units of the same model share this
        // GUID.
        this.ProductGuidValue = Rewired.Utils.MiscTools.CreateHIDProductGuid(VendorIdValue, ProductIdValue);
        // Each device path gives its own GUID, so two identical controllers are told apart.
        this.PathGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(this.HidDevice.DevicePath);

        // Runs last because it needs ProductGuidValue and ProductNameValue set above, and
        // InstancePath reads HidDevice, which is assigned first.
        this.UniqueIdValue = WindowsDeviceIdHelper.GetDeviceId(hidDevice, ProductGuidValue, ProductNameValue, InstancePath);
    }

    public virtual void Update(Rewired.UpdateLoopType updateLoop) {
        // Update HID device driver
        if (Driver2 != null) Driver2.Update(updateLoop);
    }

    public void Dispose() {
        Dispose(true);
        // Managed resources are already released, so the finalizer is not needed.
        GC.SuppressFinalize(this);
    }

    ~RawHidController() {
        // Passes false, so only the disposed flag is set and the driver and device are not touched
        // from the finalizer.
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing) {
        if (isDisposed) return;

        if (disposing) {
            // Dispose managed objects

            if (Driver2 != null) Driver2.Dispose();
            if (HidDevice != null) HidDevice.Dispose();
        }

        // Prevent double-dispose
        isDisposed = true;
    }

    public abstract void UpdateFinished();

    public abstract void Acquire();

    public abstract void Unacquire();

    public abstract bool IsAttached();

    private static DeviceType CreateDeviceType(ushort usagePage, ushort usage) {
        // For example, page 1 with usage 5 gives Gamepad, while page 2 gives Unknown whatever the
        // usage.
        if (usagePage != GenericDesktopUsagePage) return DeviceType.Unknown;

        switch (usage) {
            case JoystickUsage:
                return DeviceType.Joystick;
            case GamepadUsage:
                return DeviceType.Gamepad;
            case KeyboardUsage:
                return DeviceType.Keyboard;
            case MouseUsage:
                return DeviceType.Mouse;
            case MultiAxisControllerUsage:
                return DeviceType.MultiAxisController;
            default:
                return DeviceType.Unknown;
        }
    }
}
