// Stand-in for the framework core's kind of a Windows Gaming Input controller.
namespace Rewired.Platforms.Microsoft.WindowsGamingInput {
    public enum WGIDeviceType {
        Gamepad = 0,
    }
}
