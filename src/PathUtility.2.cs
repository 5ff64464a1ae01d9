/*
 * Returns the text after the last backslash in a path, and maps device codes 7 and 8 to
 * SourceKind2 values.
 */
using System;

internal static class PathUtility
{
    public static string GetFileName(string path)
    {
        if (path == null || path == string.Empty) return string.Empty;
        int index = path.LastIndexOf('\\');
        if (index >= 0)
        {
            // A trailing backslash, as in dir\, returns the whole path unchanged instead of an
            // empty name.
            if (index >= path.Length - 1) return path;
            return path.Substring(index + 1);
        }
        return path;
    }

    public static SourceKind2 ToDeviceKind(UInt32 code)
    {
        switch (code)
        {
            case 7: return SourceKind2.Secondary;
            case 8: return SourceKind2.Primary;
            default: return SourceKind2.Default;
        }
    }
}
