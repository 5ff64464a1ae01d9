using System;

using Rewired.Interfaces;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils;

internal static class DeviceEventConverter {
    /// <summary>
    /// Returns the text after the last backslash. Null or empty input gives an empty string, and a
    /// path ending in a backslash comes back whole.
    /// </summary>
    public static string GetFileName(string fullPath) {
        // Parse the path
        if(fullPath == null) return string.Empty;
        if(fullPath == string.Empty) return string.Empty;
        int lastBackslashIndex = fullPath.LastIndexOf('\\');
        if(lastBackslashIndex < 0) return fullPath; // no path delimiters so return the whole string
        if(lastBackslashIndex >= fullPath.Length - 1) return fullPath; // nothing after the last '\' so return the whole string
        return fullPath.Substring(lastBackslashIndex + 1); // return the last part of the path
    }

    /// <summary>
    /// Any value other than 7 or 8, including 0, is classified as wired.
    /// </summary>
    public static DeviceEventData MapPlatform(uint typeValue) {
        switch(typeValue) {
            case 7: // bluetooth
                return DeviceEventData.Bluetooth;
            case 8: // intf
                return DeviceEventData.Interface;
            default: // assume wired
                return DeviceEventData.Wired;
        }
    }
}
