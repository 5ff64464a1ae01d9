// Stand-in for the framework core's platform of a hardware map (InputPlatform).
namespace Rewired {
    public enum InputPlatform {
        Unknown = 0,
        RawInput = 1,
        DirectInput = 2,
    }
}
