// Stand-in for the framework core's axis pole (Pole).
namespace Rewired {
    public enum Pole {
        Positive = 0,
        Negative = 1,
    }
}
