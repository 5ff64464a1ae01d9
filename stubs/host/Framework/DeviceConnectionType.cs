// Stand-in for the framework core's device connection kind (HID.DeviceConnectionType).
namespace Rewired.HID {
    public enum DeviceConnectionType {
        Unknown = 0,
        Wired = 1,
        Bluetooth = 2,
    }
}
