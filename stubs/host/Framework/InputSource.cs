// Stand-in for the framework core's input source id (InputSource); numbers as the plug-in uses them
// (src/InputSource.cs holds the same list).
namespace Rewired {
    public enum InputSource {
        Unknown = 0,
        RawInput = 1,
        DirectInput = 2,
        XInput = 3,
        WindowsMouse = 5,
        WindowsGamingInput = 6,
    }
}
