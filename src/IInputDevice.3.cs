/*
 * Contracts for an input device, exposing identity, path, driver and support details plus update,
 * acquire and attach-check calls, and for a disposable holder of a settable resource.
 */
using System;

internal interface IInputDevice : IDisposable
{
    DeviceInfo Info { get; }
    string ProductName { get; }
    string InstanceName { get; }
    int VendorId { get; }
    int ProductId { get; }
    Guid ProductGuid { get; }
    Guid InstanceGuid { get; }
    Rewired.Windows.RawInput.DeviceType DeviceType { get; }
    bool IsXInput { get; }
    string DevicePath { get; }
    string HardwareId { get; }
    Rewired.HID.Drivers.HIDDeviceDriver Driver { get; }
    Rewired.Controller.Extension Extension { get; }
    bool IsSupported { get; }
    void Update(Rewired.UpdateLoopType updateLoopType);
    void UpdateFinished();
    void Acquire();
    void Unacquire();
    bool IsAttached();
}

internal interface IOwnedResource : IDisposable
{
    /// <summary>
    /// Settable, so the held IDisposable can be replaced after construction.
    /// </summary>
    IDisposable Resource { get; set; }
}
