using System;

internal static partial class PathUtility {

    /// <summary>
    /// The form of a device path that raw input names, HID device paths and DirectInput device paths are
    /// compared in (the key of the HID device scan): the part after the last backslash, so the "\\?\" and
    /// old "\??\" prefixes both drop off, in lower case (JoystickInputManager looks devices up by the
    /// lower-case file name of its DirectInput path). Null gives an empty string.
    /// </summary>
    public static string NormalizePath(string path) {
        if (path == null) return string.Empty;
        return GetFileName(path.Trim()).ToLower(System.Globalization.CultureInfo.InvariantCulture);
    }
}
