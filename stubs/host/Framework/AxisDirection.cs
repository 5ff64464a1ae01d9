// Stand-in for the framework core's axis direction of a hat source (Data.Mapping.AxisDirection).
namespace Rewired.Data.Mapping {
    public enum AxisDirection {
        Vertical = 0,
        Horizontal = 1,
    }
}
