// Stand-in for the framework core's button description (Data.Mapping.HardwareButtonInfo).
namespace Rewired.Data.Mapping {
    public class HardwareButtonInfo {
    }
}
