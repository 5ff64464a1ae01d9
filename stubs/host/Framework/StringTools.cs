// Stand-in for the framework core's string helpers (Utils.StringTools): the called members only.
namespace Rewired.Utils {
    public static class StringTools {
        public static string SanitizeDeviceString(string s) { return s == null ? null : s.Trim('\0', ' '); }

        public static string GetNullTerminatedUnicodeString(byte[] data) {
            if (data == null) return string.Empty;
            int n = 0;
            while (n + 1 < data.Length && (data[n] != 0 || data[n + 1] != 0)) n += 2;
            return System.Text.Encoding.Unicode.GetString(data, 0, n);
        }
    }
}
