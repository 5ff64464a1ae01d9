/*
 * Declares the contract for an input device, covering identity, connection and driver details, and
 * its update cycle, plus delegate types used for callbacks.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.HID.Drivers;
using Rewired.Controller;

internal interface IInputDevice : IDisposable {
    // Properties
    IHidDevice DeviceInfo { get; }
    string DeviceName { get; }
    int VendorId { get; }
    int ProductId { get; }
    Guid InstanceGuid { get; }
    Guid ClassGuid { get; }
    Rewired.Windows.RawInput.DeviceType RawDeviceType { get; }
    bool IsConnected { get; }
    string ManufacturerName { get; }
    string ProductName { get; }
    HIDDeviceDriver HidDriver { get; }
    Extension ControllerExtension { get; }
    bool IsSupported { get; }
    // Methods
    void ProcessUpdate(UpdateLoopType updateLoopType);
    void Initialize();
    void Poll();
    void Reset();
}

// Delegates
internal delegate void VoidCallback();
/// <summary>
/// Same signature as VoidCallback but a separate type; neither converts to the other implicitly.
/// </summary>
internal delegate void VoidHandler();

/// <summary>
/// StdCall marks this delegate for marshaling as a native window-procedure function pointer, taking
/// a window handle, message and two pointer-sized parameters.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
