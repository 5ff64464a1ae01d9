/*
 * Wraps one HID device as a controller source. The constructor reads the device type, vendor and
 * product ids and serial number once, and derives a product GUID and a path GUID from them.
 * Product name, manufacturer and device path are read on first access and then cached. Update
 * forwards to the driver when one is set, and disposal releases the driver and device once.
 * Subclasses assign HidDriver and ExtensionHandle and supply Acquire, Unacquire, IsAttached and
 * UpdateFinished.
 */
using Rewired;
using Rewired.Utils;
using System;
using Rewired.Utils.Classes.Data;
using System.Runtime.InteropServices;

using Rewired.HID.Drivers;

using Rewired.HID;
using Rewired.Windows.RawInput;
using Rewired.Controller;

internal abstract class HidControllerBase : System.IDisposable, IControllerSource {
    protected Device Device;
    protected readonly int vendorId;
    protected readonly int productId;
    protected readonly System.Guid productGuid;
    protected readonly System.Guid pathGuid;
    protected readonly Rewired.Windows.RawInput.DeviceType rawDeviceType;
    protected readonly string SerialNumber;
    protected Rewired.HID.Drivers.HIDDeviceDriver HidDriver;
    protected Rewired.Controller.Extension ExtensionHandle;
    private string productName;
    private string manufacturer;
    private string devicePath;
    private bool manufacturerRead;
    private bool devicePathRead;
    private bool disposed;
    public abstract void UpdateFinished();
    public abstract void Acquire();
    public abstract void Unacquire();
    public abstract bool IsAttached();
    public Device DeviceInstance {
        get {
            return Device;
        }
    }
    public string ProductName {
        get {
            // A null or empty read is replaced by "Unknown", which is non-empty. So in practice
            // the device is queried for its name at most once.
            if (!string.IsNullOrEmpty(productName)) {
                return productName;
            }
            productName = Device.ReadProductName();
            if (string.IsNullOrEmpty(productName)) {
                productName = "Unknown";
            }
            return productName;
        }
    }
    public string Manufacturer {
        get {
            // A flag is used rather than a null check, so a null or empty manufacturer is cached
            // too and never re-read.
            if (!manufacturerRead) {
                manufacturer = Device.ReadManufacturer();
                manufacturerRead = true;
            }
            return manufacturer;
        }
    }
    public int VendorId {
        get {
            return vendorId;
        }
    }
    public int ProductId {
        get {
            return productId;
        }
    }
    public System.Guid ProductGuid {
        get {
            return productGuid;
        }
    }
    public System.Guid PathGuid {
        get {
            return pathGuid;
        }
    }
    public Rewired.Windows.RawInput.DeviceType RawDeviceType {
        get {
            return rawDeviceType;
        }
    }
    public bool IsConnected2 {
        get {
            // Unlike the cached properties, this asks the device on every call.
            return Device.IsConnected;
        }
    }
    public string Description {
        get {
            return Device.Description;
        }
    }
    public string DevicePath {
        get {
            // The flag caches even a null identifier. Building it reads ProductName, so the first
            // call can also trigger the product-name read.
            if (devicePathRead) {
                return devicePath;
            }
            devicePath = HidDeviceIdentifier.Create(Device, productGuid, ProductName, Description);
            devicePathRead = true;
            return devicePath;
        }
    }
    public HIDDeviceDriver Driver {
        get {
            return HidDriver;
        }
    }
    public Extension ControllerExtension {
        get {
            return ExtensionHandle;
        }
    }
    public virtual bool IsActive2 {
        get {
            // Stays true until Dispose runs; subclasses may override it.
            return !disposed;
        }
    }
    /// <summary>
    /// The device is dereferenced at once, so a null device throws here. The path GUID is a
    /// SHA-1-based hash of the device path, so the same path always yields the same GUID.
    /// </summary>
    public HidControllerBase(Device hidDevice) {
        Device = hidDevice;
        rawDeviceType = GetDeviceType(hidDevice.Caps.UsagePage, hidDevice.Caps.Usage);
        vendorId = hidDevice.Attributes.VendorId;
        productId = hidDevice.Attributes.ProductId;
        SerialNumber = hidDevice.ReadSerialNumber();
        productGuid = MiscTools.CreateHIDProductGuid(vendorId, productId);
        pathGuid = MiscTools.CreateGuidHashSHA1(Device.DevicePath);
    }
    /// <summary>
    /// The base constructor never sets HidDriver, so nothing happens here until a subclass assigns
    /// one.
    /// </summary>
    public virtual void Update(UpdateLoopType updateLoop) {
        if (HidDriver != null) {
            HidDriver.Update(updateLoop);
        }
    }
    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    ~HidControllerBase() {
        Dispose(false);
    }
    /// <summary>
    /// The flag makes repeated calls no-ops. Driver and device are disposed only on the Dispose()
    /// path; from the finalizer only the flag is set.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposed) {
            return;
        }
        if (disposing) {
            if (HidDriver != null) {
                HidDriver.Dispose();
            }
            if (Device != null) {
                Device.Dispose();
            }
        }
        disposed = true;
    }
    /// <summary>
    /// Only the Generic Desktop usage page is mapped, so a matching usage on any other page still
    /// yields Unknown. For example, Generic Desktop with usage Gamepad gives Gamepad.
    /// </summary>
    private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usagePage, ushort usage) {
        if (usagePage != (ushort)DeviceUsagePage.GenericDesktop) {
            return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
        switch (usage) {
        case (ushort)DeviceUsage.Joystick:
            return Rewired.Windows.RawInput.DeviceType.Joystick;
        case (ushort)DeviceUsage.Gamepad:
            return Rewired.Windows.RawInput.DeviceType.Gamepad;
        case (ushort)DeviceUsage.Keyboard:
            return Rewired.Windows.RawInput.DeviceType.Keyboard;
        case (ushort)DeviceUsage.Mouse:
            return Rewired.Windows.RawInput.DeviceType.Mouse;
        case (ushort)DeviceUsage.MultiAxisController:
            return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
        default:
            return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
    }
}
