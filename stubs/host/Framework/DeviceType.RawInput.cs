// Stand-in for the framework core's HID device kind (Rewired.Windows.RawInput.DeviceType).
namespace Rewired.Windows.RawInput {
    public enum DeviceType {
        Unknown = 0,
        Mouse = 1,
        Keyboard = 2,
        Joystick = 3,
        Gamepad = 4,
        MultiAxisController = 5,
    }
}
