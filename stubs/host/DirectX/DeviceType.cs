// Stand-in for the DirectX wrapper's device type (Libraries.SharpDX.DirectInput.DeviceType): the
// DirectInput 8 device type numbers.
namespace Rewired.Libraries.SharpDX.DirectInput {
    public enum DeviceType {
        Device = 17,
        Mouse = 18,
        Keyboard = 19,
        Joystick = 20,
        Gamepad = 21,
        Driving = 22,
        Flight = 23,
        FirstPerson = 24,
        ControlDevice = 25,
        ScreenPointer = 26,
        Remote = 27,
        Supplemental = 28,
    }
}
