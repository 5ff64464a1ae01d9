/*
 * Contract for a HID device: identity (names, vendor and product IDs, GUIDs, path), connection and
 * acquisition status, its driver and controller extension, plus per-update-loop Update and
 * UpdateFinished calls, Acquire/Unacquire, and disposal through IDisposable.
 */
using System;

internal interface IHidUpdatable : IDisposable
{
    HidDevice DeviceInfo { get; }
    string ProductName { get; }
    string ManufacturerName { get; }
    int VendorId { get; }
    int ProductId { get; }
    Guid ClassGuid { get; }
    Guid InstanceGuid { get; }
    Rewired.Windows.RawInput.DeviceType DeviceKind { get; }
    bool IsConnected { get; }
    string DevicePath { get; }
    string InstanceId { get; }
    Rewired.HID.Drivers.HIDDeviceDriver HidDriver { get; }
    Rewired.Controller.Extension ControllerExtension { get; }
    bool IsAcquired { get; }

    void Update(Rewired.UpdateLoopType updateLoop);
    void UpdateFinished();
    void Acquire();
    void Unacquire();
    bool IsAttached();
}
