// Stand-in for the framework core's hardware map key (Rewired.HardwareControllerMapIdentifier).
namespace Rewired {
    public struct HardwareControllerMapIdentifier {
    }
}
