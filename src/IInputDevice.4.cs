/*
 * Disposable contract for one input device: identity data such as vendor and product ids, GUIDs,
 * hardware id and path, its HID driver and controller extension, plus update, acquire and release
 * calls.
 */
using System;
using Rewired.Windows.RawInput;
using Rewired.HID.Drivers;

internal interface IInputDevice : IDisposable
{
    HidDevice DeviceInfo { get; }
    string ProductName { get; }
    string DeviceName { get; }
    int VendorId { get; }
    int ProductId { get; }
    Guid InstanceGuid { get; }
    Guid ProductGuid { get; }
    DeviceType RawDeviceType { get; }
    bool IsOnline { get; }
    string HardwareId { get; }
    string DevicePath { get; }
    HIDDeviceDriver HidDriver { get; }
    Rewired.Controller.Extension ControllerExtension { get; }
    bool IsInitialized { get; }

    /// <summary>
    /// The update loop type lets one device be updated for each loop kind separately.
    /// </summary>
    void Update(Rewired.UpdateLoopType updateLoopType);

    void UpdateFinished();

    void Acquire();

    void Unacquire();

    /// <summary>
    /// A method, kept apart from the IsOnline property.
    /// </summary>
    bool IsAttached();
}
