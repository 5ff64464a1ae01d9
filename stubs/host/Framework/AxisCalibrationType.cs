// Stand-in for the framework core's axis calibration kind (Data.Mapping.AxisCalibrationType); the plug-in casts numbers.
namespace Rewired.Data.Mapping {
    public enum AxisCalibrationType {
        FullRange = 0,
        DeadZoneOnly = 1,
        MinMax = 2,
    }
}
