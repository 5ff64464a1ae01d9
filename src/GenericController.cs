#if UNITY_SWITCH
#pragma warning disable 0219, 0414, 0642, 1587, 1591, 0067, 0108
#endif
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;
using Rewired.Windows;
using Rewired.Windows.RawInput;
using System;
using System.Runtime.InteropServices;

internal abstract class GenericController : IDisposable, IJoystickInput {

    protected DeviceHandle hidDevice;
    protected readonly int vendorId;
    protected readonly int productId;
    protected readonly Guid productGuid;
    protected readonly Guid hashGuid;
    protected readonly Rewired.Windows.RawInput.DeviceType deviceType;
    protected readonly string serialNumber;

    protected HIDDeviceDriver driver;
    protected Rewired.Controller.Extension extension;

    private bool disposed;

    public DeviceHandle Driver { get { return hidDevice; } }

    public abstract void UpdateFinished();
    private string _productName;
    public string Name { get { if (!string.IsNullOrEmpty(_productName)) return _productName; _productName = hidDevice.ReadProductName(); if (string.IsNullOrEmpty(_productName)) _productName = "Unknown"; return _productName; } }
    public string Path { get { return hidDevice.DevicePath; } }

    public int VendorCode { get { return vendorId; } }

    public int ProductCode { get { return productId; } }

    public Guid ClassGuid { get { return productGuid; } }

    public Guid InterfaceGuid { get { return hashGuid; } }

    public Rewired.Windows.RawInput.DeviceType DeviceType { get { return deviceType; } }

    public bool IsKeyboard { get { return hidDevice.IsKeyboard; } }

    public string InstanceName { get { return hidDevice.InstanceName; } }

    private string _formattedProductName;
    private bool _formattedProductNameFetched;
    public string ProductName { get { if (_formattedProductNameFetched) return _formattedProductName; _formattedProductName = DeviceStatusFormatter.FormatProductName(hidDevice, productGuid, Name, InstanceName); _formattedProductNameFetched = true; return _formattedProductName; } }

    public HIDDeviceDriver HidDriver { get { return driver; } }

    public Rewired.Controller.Extension Extension { get { return extension; } }

    public virtual bool IsAcquired { get { return !disposed; } }

    public GenericController(DeviceHandle hidDevice) {
        this.hidDevice = hidDevice;
        this.deviceType = GetDeviceType((ushort)hidDevice.Capabilities.UsagePage, (ushort)hidDevice.Capabilities.Usage);
        vendorId = hidDevice.Attributes.VendorCode;
        productId = hidDevice.Attributes.ProductCode;
        serialNumber = hidDevice.ReadSerialNumber();
        productGuid = MiscTools.CreateHIDProductGuid(vendorId, productId);
        hashGuid = MiscTools.CreateGuidHashSHA1(this.hidDevice.DevicePath);
    }

    public virtual void Update(UpdateLoopType updateLoop) {
        if (driver != null) driver.Update(updateLoop);
    }

    public abstract void Acquire();

    public abstract void Unacquire();

    public abstract bool IsAttached();

    #region IDisposable

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~GenericController() {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing) {
        if (disposed) {
            //already disposed
            return;
        }

        if (disposing) {
            if (driver != null) driver.Dispose();
            if (hidDevice != null) hidDevice.Dispose();
        }
        disposed = true;
    }

    #endregion

    private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usageParent, ushort usage) {
        switch (usageParent) {
            case 1:
                switch (usage) {
                    case 4: return Rewired.Windows.RawInput.DeviceType.Joystick;
                    case 5: return Rewired.Windows.RawInput.DeviceType.Gamepad;
                    case 6: return Rewired.Windows.RawInput.DeviceType.Keyboard;
                    case 2: return Rewired.Windows.RawInput.DeviceType.Mouse;
                    case 8: return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
                    default: break;
                }
                return Rewired.Windows.RawInput.DeviceType.Unknown;
            default:
                break;
        }
        return Rewired.Windows.RawInput.DeviceType.Unknown;
    }
}
