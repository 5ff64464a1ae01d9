// Stand-in for the framework core's math helpers (Rewired.Utils.MathTools): the called members only.
namespace Rewired.Utils {
    public static class MathTools {
        public static bool Approximately(float a, float b) { return System.Math.Abs(a - b) < 1e-6f; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Abs(int value) { return System.Math.Abs(value); }
        public static int Sign(int value) { return value < 0 ? -1 : 1; }
    }
}
