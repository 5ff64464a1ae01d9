// Stand-in for the framework core's controller type.
namespace Rewired {
    public enum ControllerType {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
        Custom = 20,
    }
}
