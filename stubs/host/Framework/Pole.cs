// Stand-in for the framework core's axis pole (Rewired.Pole).
namespace Rewired {
    public enum Pole {
        Positive = 0,
        Negative = 1,
    }
}
