// Stand-in for the framework core's device kind (ControlDeviceType); the plug-in casts numbers.
namespace Rewired {
    public enum ControlDeviceType {
        Unknown = 100,
    }
}
