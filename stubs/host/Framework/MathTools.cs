// Stand-in for the framework core's math helpers (Utils.MathTools): the called members only.
namespace Rewired.Utils {
    public static class MathTools {
        public static bool Approximately(float a, float b) { return System.Math.Abs(a - b) < 1e-6f; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Abs(int value) { return System.Math.Abs(value); }
        public static float Abs(float value) { return System.Math.Abs(value); }
        public static int Sign(int value) { return value < 0 ? -1 : 1; }
        public static float Sign(float value) { return value < 0f ? -1f : 1f; }

        // maps value from oldMin..oldMax onto newMin..newMax
        public static int ValueInNewRange(int value, int oldMin, int oldMax, int newMin, int newMax) {
            if (oldMax == oldMin) return newMin;
            return (int)(newMin + (long)(value - oldMin) * (newMax - newMin) / (oldMax - oldMin));
        }
    }
}
