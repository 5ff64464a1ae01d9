using Rewired;

/// <summary>
/// A controller built on a HID device: its identity (names, ids, GUIDs, path), driver and
/// extension, and the per-frame calls. HidControllerBase implements it.
/// </summary>
internal interface IControllerSource : System.IDisposable
{
    Device DeviceInstance { get; }
    string ProductName { get; }
    string Manufacturer { get; }
    int VendorId { get; }
    int ProductId { get; }
    System.Guid ProductGuid { get; }
    System.Guid PathGuid { get; }
    Rewired.Windows.RawInput.DeviceType RawDeviceType { get; }
    bool IsConnected2 { get; }
    string Description { get; }
    string DevicePath { get; }
    Rewired.HID.Drivers.HIDDeviceDriver Driver { get; }
    Rewired.Controller.Extension ControllerExtension { get; }
    bool IsActive2 { get; }

    void Update(UpdateLoopType updateLoop);
    void UpdateFinished();
    void Acquire();
    void Unacquire();
    bool IsAttached();
}
