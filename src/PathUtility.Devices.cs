using System;

internal static partial class PathUtility {

    /// <summary>
    /// The form of a device path that raw input names and HID device paths are compared in: trimmed,
    /// with the old "\??\" prefix written as "\\?\". Null gives an empty string. Case is kept; callers
    /// compare ignoring case.
    /// </summary>
    public static string NormalizePath(string path) {
        if (path == null) return string.Empty;
        path = path.Trim();
        if (path.StartsWith("\\??\\", StringComparison.Ordinal)) path = "\\\\?\\" + path.Substring(4);
        return path;
    }
}
