// Stand-in for the framework core's input source id (Rewired.InputSource); the plug-in casts numbers.
namespace Rewired {
    public enum InputSource {
        Unknown = 0,
        RawInput = 1,
        WindowsMouse = 5,
    }
}
