/*
 * Small static helpers: one extracts a file name from a backslash-separated path, and one maps a
 * numeric message value to a DisplayMode.
 */
using System;

internal static partial class PathUtility {

    /// <summary>
    /// Splits only on backslashes. "C:\dir\file.txt" gives "file.txt", while a path with no
    /// backslash, or one ending in a backslash such as "C:\dir\", is returned unchanged.
    /// </summary>
    public static string GetFileName(string path) {
        if (path == null || path == string.Empty) return string.Empty;
        int index = path.LastIndexOf('\\');
        if (index < 0 || index >= path.Length - 1) return path;
        return path.Substring(index + 1);
    }

    /// <summary>
    /// Only 8 and 7 are mapped. Any other value gives DisplayMode.None.
    /// </summary>
    public static DisplayMode MapFocusMessage(uint value) {
        switch (value) {
            case 8:
                return DisplayMode.Primary;
            case 7:
                return DisplayMode.Secondary;
            default:
                return DisplayMode.None;
        }
    }
}
