// Stand-in for the framework core's hardware map key (HardwareControllerMapIdentifier): a data holder.
namespace Rewired {
    public struct HardwareControllerMapIdentifier {
        public System.Guid guid;
    }
}
