// Stand-in for the framework core's small helpers.
namespace Rewired.Utils {
    public static class MiscTools {
        public static void Swap<T>(ref T a, ref T b) {
            T t = a;
            a = b;
            b = t;
        }
    }
}
