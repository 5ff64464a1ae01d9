// Stand-in for the framework core's device kind (Rewired.ControlDeviceType); the plug-in casts numbers.
namespace Rewired {
    public enum ControlDeviceType {
        Unknown = 100,
    }
}
