// Stand-in for the framework core's axis sensitivity kind (AxisSensitivityType).
namespace Rewired {
    public enum AxisSensitivityType {
        Multiplier = 0,
        Power = 1,
    }
}
