using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.HID.Drivers;
using Rewired.Utils;

/// <summary>
/// An internal class for managing a single HID input device.
/// </summary>
abstract class HidControllerBase : IDisposable, IInputDevice
{
    /// <summary>
    /// This device.
    /// </summary>
    protected HidDevice hidDevice;
    protected readonly string productName;
    protected readonly string devicePath;
    protected readonly int vendorId;
    protected readonly int productId;
    protected readonly Guid productGuid;
    protected readonly Guid hashGuid;
    protected readonly Rewired.Windows.RawInput.DeviceType deviceType;
    protected readonly string serialNumber;
    protected HIDDeviceDriver driver;
    protected Controller.Extension controllerExtension;
    protected readonly string instanceId;
    private bool isDisposed;

    /// <summary>
    /// This device.
    /// </summary>
    public HidDevice DeviceInfo => hidDevice;

    /// <summary>
    /// The product name of the device.
    /// </summary>
    public string ProductName => productName;
    /// <summary>
    /// The name of the device.
    /// </summary>
    public string DeviceName => devicePath;
    /// <summary>
    /// The hardware vendor ID of the device.
    /// </summary>
    public int VendorId => vendorId;
    /// <summary>
    /// The hardware product ID of the device.
    /// </summary>
    public int ProductId => productId;
    /// <summary>
    /// The GUID created by hashing the HID device path.
    /// </summary>
    public Guid InstanceGuid => hashGuid;
    /// <summary>
    /// The product GUID.
    /// </summary>
    public Guid ProductGuid => productGuid;
    /// <summary>
    /// The Raw Input device type.
    /// </summary>
    public Rewired.Windows.RawInput.DeviceType RawDeviceType => deviceType;
    /// <summary>
    /// Is the device online?
    /// </summary>
    public bool IsOnline => hidDevice.IsOnline;
    /// <summary>
    /// The hardware ID.
    /// </summary>
    public string HardwareId => hidDevice.HardwareId;
    /// <summary>
    /// A unique string identifying the device.
    /// </summary>
    public string DevicePath => instanceId;
    /// <summary>
    /// The device driver.
    /// </summary>
    public HIDDeviceDriver HidDriver => driver;
    /// <summary>
    /// The controller extension.
    /// </summary>
    public Controller.Extension ControllerExtension => controllerExtension;

    /// <summary>
    /// Becomes false once Dispose has run.
    /// </summary>
    public virtual bool IsInitialized => !isDisposed;

    /// <summary>
    /// Constructor
    /// </summary>
    public HidControllerBase(HidDevice hidDevice)
    {
        this.hidDevice = hidDevice;

        // Init the type
        deviceType = CalculateRawInputDeviceType((ushort)hidDevice.Capabilities.UsagePage, (ushort)hidDevice.Capabilities.Usage);

        // Read device info
        productName = hidDevice.ReadProductName();
        // A null or empty product name is replaced so later identity strings and display names
        // always have text.
        if (string.IsNullOrEmpty(productName)) productName = "Unknown";
        devicePath = hidDevice.DeviceName;
        vendorId = hidDevice.Attributes.VendorId;
        productId = hidDevice.Attributes.ProductId;
        serialNumber = hidDevice.ReadSerialNumber();

        // Create GUIDs
        productGuid = MiscTools.CreateHIDProductGuid(vendorId, productId);
        // Hashing the device path gives a GUID that stays the same whenever that path is the same,
        // while productGuid is shared by every unit with the same vendor and product id.
        hashGuid = MiscTools.CreateGuidHashSHA1(this.hidDevice.Path);

        // Create unique identifier
        instanceId = SystemDriver.CreateDeviceIdentifierString(hidDevice, productGuid, productName, HardwareId);
    }

    public abstract void UpdateFinished();

    public abstract void Acquire();

    public abstract void Unacquire();

    public abstract bool IsAttached();

    public virtual void Update(UpdateLoopType updateLoopType)
    {
        // Runs the driver's own per-loop work before derived classes read its values.
        if (driver != null) driver.Update(updateLoopType);
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    ~HidControllerBase()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeat calls, including the finalizer after an explicit Dispose that skipped
        // suppression, do nothing.
        if (isDisposed) return;

        // Driver and device are managed objects, so they are released only on an explicit Dispose
        // and never from the finalizer thread.
        if (disposing)
        {
            if (driver != null)
            {
                driver.Dispose();
            }
            if (hidDevice != null)
            {
                hidDevice.Dispose();
            }
        }

        isDisposed = true;
    }

    private static Rewired.Windows.RawInput.DeviceType CalculateRawInputDeviceType(ushort usagePage, ushort usage)
    {
        // Only the Generic Desktop page (1) maps to a known type; any other page is Unknown
        // whatever its usage.
        if (usagePage != 1) return Rewired.Windows.RawInput.DeviceType.Unknown;

        switch (usage)
        {
            case 5: return Rewired.Windows.RawInput.DeviceType.Gamepad;
            case 4: return Rewired.Windows.RawInput.DeviceType.Joystick;
            case 6: return Rewired.Windows.RawInput.DeviceType.Keyboard;
            case 2: return Rewired.Windows.RawInput.DeviceType.Mouse;
            case 8: return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
            default: return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
    }
}
