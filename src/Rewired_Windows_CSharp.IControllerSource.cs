using System;
using System.Runtime.InteropServices;

interface IControllerSource : System.IDisposable {
    Device Info {
        get;
    }
    string Name {
        get;
    }
    string Path {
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
    System.Guid InstanceGuid {
        get;
    }
    Rewired.Windows.RawInput.DeviceType Category {
        get;
    }
    bool IsConnected {
        get;
    }
    string ProductName {
        get;
    }
    string ManufacturerName {
        get;
    }
    Rewired.HID.Drivers.HIDDeviceDriver Driver {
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
