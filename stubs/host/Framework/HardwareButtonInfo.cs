// Stand-in for the framework core's button description (Rewired.Data.Mapping.HardwareButtonInfo).
namespace Rewired.Data.Mapping {
    public class HardwareButtonInfo {
    }
}
