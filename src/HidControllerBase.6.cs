using System;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Controller;
using Rewired.Utils;
using Rewired.Windows.RawInput;
using Guid = System.Guid;

/// <summary>
/// Wrapper class which uses Rewired.HID.Drivers.
/// </summary>
internal abstract class HidControllerBase : global::System.IDisposable, IControllerDevice {

    //##### MEMBERS #####

    protected ControllerProfile Device;
    protected readonly string ProductName;
    protected readonly string DevicePath;
    protected readonly int VendorId;
    protected readonly int ProductId;
    protected readonly global::System.Guid ProductGuid;
    protected readonly global::System.Guid PathHashGuid;
    protected readonly Rewired.Windows.RawInput.DeviceType RawDeviceType;
    protected readonly string SerialNumber;

    protected HIDDeviceDriver Driver;
    protected Extension ExtensionHandle;

    protected readonly string UniqueId;

    //##### FIELDS #####

    private bool disposed;

    //##### PROPERTIES #####

    public ControllerProfile DeviceSource { get { return Device; } }

    /// <summary>
    /// The product name read from the device.
    /// </summary>
    public string Name { get { return ProductName; } }

    /// <summary>
    /// The path of the device.
    /// </summary>
    public string Path { get { return DevicePath; } }

    /// <summary>
    /// The VID Of the HIDDevice
    /// </summary>
    public int Vendor { get { return VendorId; } }

    /// <summary>
    /// The PID Of the HIDDevice
    /// </summary>
    public int Product { get { return ProductId; } }

    /// <summary>
    /// A GUID created from the VID and PID of the device.
    /// </summary>
    public global::System.Guid HidProductGuid { get { return ProductGuid; } }

    /// <summary>
    /// A GUID hashed from the composite instance path of the device.
    /// </summary>
    public global::System.Guid PathHash { get { return PathHashGuid; } }

    public Rewired.Windows.RawInput.DeviceType RawType { get { return RawDeviceType; } }

    public bool IsAvailable { get { return Device.IsAvailable; } }

    public string Description { get { return Device.Description; } }

    public string Identifier { get { return UniqueId; } }

    public HIDDeviceDriver DeviceDriver { get { return Driver; } }

    public Extension ControllerExtension { get { return ExtensionHandle; } }

    //##### CONSTRUCTORS #####

    public HidControllerBase(ControllerProfile hidDevice) {
        this.Device = hidDevice;
        // Usage page and usage are narrowed to ushort before classifying; only the Generic Desktop
        // page (1) yields a known type.
        this.RawDeviceType = GetDeviceType((ushort)hidDevice.deviceInfo.usagePage, (ushort)hidDevice.deviceInfo.usage);
        var productName = hidDevice.ReadProductName();
        // A device that reports no product name, or an empty one, is named "Unknown" so Name is
        // never null or empty.
        if (string.IsNullOrEmpty(productName)) productName = "Unknown";
        this.ProductName = productName;
        this.DevicePath = hidDevice.Path;
        this.VendorId = hidDevice.attributes.Vendor;
        this.ProductId = hidDevice.attributes.Product;
        this.SerialNumber = hidDevice.ReadSerialNumber();
        // Depends only on VID and PID, so two identical controllers share this GUID; PathHashGuid
        // is what tells them apart.
        this.ProductGuid = MiscTools.CreateHIDProductGuid(this.VendorId, this.ProductId); // this is actually a product GUID
        // SHA1 of the composite instance path gives a GUID that is stable for the same physical
        // connection.
        this.PathHashGuid = MiscTools.CreateGuidHashSHA1(hidDevice.compositeInstancePath);
        // Must run after ProductGuid and ProductName are set, since both feed the unique name.
        this.UniqueId = IdentityFormatter.GetUniqueDeviceName(hidDevice, this.ProductGuid, this.ProductName, this.Description);
    }

    //##### METHODS #####

    /// <summary>
    /// Updates device in general. This method is called before updating controllers
    /// </summary>
    public virtual void Update(Rewired.UpdateLoopType updateLoop) {
        // The driver parses reports and keeps element state, so it is updated before anything
        // derived from it.
        if(Driver != null) Driver.Update(updateLoop);
    }

    /// <summary>
    /// Updates any extra functions needed after main update process.
    /// </summary>
    public abstract void UpdateFinished();

    public void Dispose() {
        Dispose(true);
        // Dispose(true) has already released everything, so the finalizer is skipped.
        global::System.GC.SuppressFinalize(this);
    }
    ~HidControllerBase() {
        Dispose(false);
    }
    
    protected virtual void Dispose(bool disposing) {
        // The flag is set before releasing anything, so repeated or finalizer calls do nothing a
        // second time.
        if(this.disposed) return;
        this.disposed = true;

        // dispose managed resources

        if(disposing) {   
            // Managed objects are released only on an explicit Dispose; from the finalizer they
            // may already have been collected.
            if(Driver != null) Driver.Dispose();
            if(Device != null) Device.Dispose();
        }
    }

    public abstract void Acquire();

    public abstract void Unacquire();

    public abstract bool IsAttached();

    public virtual bool IsActive { get { return !disposed; } }

    //##### PRIVATE METHODS #####

    private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usagePage, ushort usage) {
        // Anything outside the Generic Desktop page is Unknown, whatever its usage value.
        if(usagePage != 1) return Rewired.Windows.RawInput.DeviceType.Unknown;
        switch (usage)
        {	// Generic Desktop Page
            case 0x02: return Rewired.Windows.RawInput.DeviceType.Mouse;
            case 0x04: return Rewired.Windows.RawInput.DeviceType.Joystick;
            case 0x05: return Rewired.Windows.RawInput.DeviceType.Gamepad;
            case 0x06: return Rewired.Windows.RawInput.DeviceType.Keyboard;
            case 0x08: return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
            default: return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
    }
}
