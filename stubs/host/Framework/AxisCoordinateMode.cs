// Stand-in for the framework core's axis coordinate mode (AxisCoordinateMode).
namespace Rewired {
    public enum AxisCoordinateMode {
        Absolute = 0,
        Relative = 1,
    }
}
