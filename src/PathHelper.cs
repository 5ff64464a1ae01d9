/*
 * Extracts the part of a backslash-separated path after its last backslash, and maps two numeric
 * codes to device-change values.
 */
using System;

#pragma warning disable 1591

internal static class PathHelper
{
    public static string GetFileName(string path)
    {
        if (path == null || path == string.Empty) return string.Empty;
        int index = path.LastIndexOf('\\');
        // A trailing backslash returns the whole path unchanged. Forward slashes are not split, so
        // "a/b" comes back as is.
        if (index >= 0 && index < path.Length - 1)
        {
            return path.Substring(index + 1);
        }
        return path;
    }

    public static DeviceChangeEventArgs ToSourceType(uint value)
    {
        switch (value)
        {
            case 7:
                return DeviceChangeEventArgs.Added;
            case 8:
                return DeviceChangeEventArgs.Removed;
            // Every code other than 7 and 8 maps to None.
            default:
                return DeviceChangeEventArgs.None;
        }
    }
}

#pragma warning restore 1591
