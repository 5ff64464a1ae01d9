// Stand-in for the framework core's hardware map as a platform source uses it (Rewired.HardwareJoystickMap_InputManager).
namespace Rewired {
    public class HardwareJoystickMap_InputManager {
    }
}
