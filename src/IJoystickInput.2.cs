/// <summary>
/// Joystick device contract made of read-only identity data (names, vendor and product ids, GUIDs,
/// path, hardware id, HID driver, extension) and a lifecycle. Acquire and Unacquire pair up, Update
/// takes the loop type being serviced, UpdateFinished is called separately, and IsAttached checks
/// whether the device is still attached. Implementations are released through Dispose.
/// </summary>
internal interface IJoystickInput : System.IDisposable {
    DeviceDescriptor Descriptor {
        get;
    }
    string InstanceName {
        get;
    }
    string ProductName {
        get;
    }
    int VendorId {
        get;
    }
    int ProductId {
        get;
    }
    System.Guid ClassGuid {
        get;
    }
    System.Guid DeviceGuid {
        get;
    }
    Rewired.Windows.RawInput.DeviceType DeviceKind {
        get;
    }
    bool IsEnabled {
        get;
    }
    string DevicePath {
        get;
    }
    string HardwareId {
        get;
    }
    Rewired.HID.Drivers.HIDDeviceDriver HidDriver {
        get;
    }
    Rewired.Controller.Extension ControllerExtension {
        get;
    }
    bool IsSupported {
        get;
    }
    void Update(Rewired.UpdateLoopType p0);
    void UpdateFinished();
    void Acquire();
    void Unacquire();
    bool IsAttached();
}
