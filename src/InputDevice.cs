/*
 * Holds the fields shared by every raw-input device: a name, an OS handle and a kind taken from
 * the details' Type. It also picks the concrete subclass to build for a given details record.
 * Device enumeration goes through Create rather than the constructors, so the Type field decides
 * which extra data is read.
 */
using System;
using System.Runtime.CompilerServices;

internal class InputDevice {
    private string name;

    private ViewMode kind;

    private IntPtr handle;

    public InputDevice() {
    }

    internal InputDevice(ref DeviceDetails rawDeviceInfo, string deviceName, IntPtr deviceHandle) {
        Name = deviceName;
        Handle = deviceHandle;
        Kind = rawDeviceInfo.Type;
    }

    public string Name {
        get {
            return name;
        }
        set {
            name = value;
        }
    }

    public ViewMode Kind {
        get {
            return kind;
        }
        set {
            kind = value;
        }
    }

    public IntPtr Handle {
        get {
            return handle;
        }
        set {
            handle = value;
        }
    }

    /// <summary>
    /// Maps Hid to HidDevice, Keyboard to DetailedDevice and Mouse to GamepadDevice. Any other Type
    /// throws InvalidOperationException with the numeric type in its message, so the method never
    /// returns null.
    /// </summary>
    internal static InputDevice Create(ref DeviceDetails details, string name, IntPtr handle) {
        InputDevice device = null;
        switch (details.Type) {
            case ViewMode.Hid:
                device = new HidDevice(ref details, name, handle);
                break;
            case ViewMode.Keyboard:
                device = new DetailedDevice(ref details, name, handle);
                break;
            case ViewMode.Mouse:
                device = new GamepadDevice(ref details, name, handle);
                break;
            default:
                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Unsupported Device Type [{0}]", (int)details.Type));
        }
        return device;
    }
}
