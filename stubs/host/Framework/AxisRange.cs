// Stand-in for the framework core's axis range (AxisRange).
namespace Rewired {
    public enum AxisRange {
        Full = 0,
        Positive = 1,
        Negative = 2,
    }
}
