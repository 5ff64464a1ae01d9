// Stand-in for the framework core's input helpers (Utils.InputTools): the called members only.
namespace Rewired.Utils {
    public static class InputTools {

        // the host's setting to treat the hats of unknown controllers as four-way: a diagonal then never counts
        public static bool HandleForced4WayHatsOnUnknownControllers(int direction, ref Rewired.Data.Mapping.HatType hatType) {
            if (!ReInput.configVars.force4WayHatsOnUnknownControllers) return true;
            hatType = Rewired.Data.Mapping.HatType.FourWay;
            return direction % 2 == 0;
        }

        // scales value from zero..max / min..zero onto 0..1 / -1..0, applies the dead zone, inversion and sensitivity, clamps to -1..1
        public static float GetCalibratedAxisValueClamped(float value, float zero, float min, float max, float deadZone, bool invert,
            bool unused, AxisSensitivityType sensitivityType, float sensitivity, object sensitivityCurve) {
            float v;
            if (value >= zero) v = max == zero ? 0f : (value - zero) / (max - zero);
            else v = min == zero ? 0f : -(value - zero) / (min - zero);
            if (System.Math.Abs(v) <= deadZone) v = 0f;
            if (invert) v = -v;
            if (sensitivityType == AxisSensitivityType.Multiplier) v *= sensitivity;
            return MathTools.Clamp(v, -1f, 1f);
        }

        // the identifier of a hardware kind: the description with the characters that can't stand in a key dropped
        public static string FormatHardwareIdentifierString(string text) {
            if (text == null) return string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length);
            foreach (char c in text) if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            return sb.ToString();
        }
    }
}
