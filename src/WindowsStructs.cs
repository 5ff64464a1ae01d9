using System;

using Rewired.Interfaces;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils;
using System.Runtime.InteropServices;

/// <summary>
/// StdCall matches how Windows calls a window procedure.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate IntPtr WindowProcDelegate(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam); // WNDPROC

internal delegate void UpdateCallback();

internal interface IHidPlatformSource : IDisposable {
    DeviceDetails Descriptor { get; }
    string ProductName { get; }

    int VendorId { get; }
    int ProductId { get; }

    System.Guid InstanceGuid { get; }
    System.Guid ClassGuid { get; }
    Rewired.Windows.RawInput.DeviceType RawDeviceType { get; }

    bool IsConnected { get; }

    string DevicePath { get; }
    string ManufacturerName { get; }

    Rewired.HID.Drivers.HIDDeviceDriver HidDriver { get; } // reference to the driver (HID only)

    /// <summary>
    /// Gets an Extension instance that can be queried to get extension-related data about the controller.
    /// </summary>
    Rewired.Controller.Extension ControllerExtension { get; }

    /// <summary>
    /// Gets whether the Joystick is currently locked exclusively by Rewired.
    /// </summary>
    bool IsAcquired { get; }

    void Update(Rewired.UpdateLoopType updateLoopType);

    /// <summary>
    /// This method must be called once when all updating is complete as this will handle processing the read data and updating the controller elements values/buttons/axes.
    /// </summary>
    void UpdateFinished();

    void Acquire();
    void Unacquire();
}

[StructLayout(LayoutKind.Sequential)]
internal struct HandleCountPair {
    public IntPtr Handle;
    public int Tag;
}
