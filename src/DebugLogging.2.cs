/*
 * Builds debug log lines by prefixing each message with a tag and Rewired's real time to three
 * decimals, then passes them to Logger. Each group of methods is switched on by its own
 * compilation symbol.
 */
using System.Diagnostics;
using Rewired;

internal static class DebugLogging {

    #region Debug Logging

    /// <summary>
    /// With Conditional, calls to this method and the evaluation of their arguments are dropped
    /// from any caller compiled without WINDEBUG.
    /// </summary>
    [Conditional("WINDEBUG")]
    public static void DebugLog(object message) {
        // A null message becomes empty, so only the prefix is logged.
        if(message == null) message = string.Empty;
        // With realTime at 12.3456, "f3" gives "[WINDEBUG][12.346] " plus the message.
        Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
    }

    [Conditional("WINDEBUG")]
    public static void DebugLogWarning(object message) {
        if(message == null) message = string.Empty;
        Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
    }

    [Conditional("WINDEBUG")]
    public static void DebugLogError(object message) {
        if(message == null) message = string.Empty;
        Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
    }

    #endregion

    #region Debug Deep Logging

    /// <summary>
    /// These methods are gated by WINDEBUGDEEP but print the same WINDEBUG tag as the basic level.
    /// </summary>
    [Conditional("WINDEBUGDEEP")]
    public static void DeepDebugLog(object message) {
        if(message == null) message = string.Empty;
        Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
    }

    [Conditional("WINDEBUGDEEP")]
    public static void DeepDebugLogWarning(object message) {
        if(message == null) message = string.Empty;
        Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
    }

    [Conditional("WINDEBUGDEEP")]
    public static void DeepDebugLogError(object message) {
        if (message == null) message = string.Empty;
        Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
    }

    #endregion

    #region Debug Deep Update Logging

    /// <summary>
    /// Has its own symbol, so update-level logging can be enabled separately.
    /// </summary>
    [Conditional("WINDEBUGDEEPUPDATE")]
    public static void UpdateDebugLog(object message) {
        if (message == null) message = string.Empty;
        Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
    }

    #endregion

    #region HID Debug Logging

    [Conditional("WINDEBUGHID")]
    public static void HidDebugLog(object message) {
        if(message == null) message = string.Empty;
        // Uses a separate WINDEBUGHID tag.
        Logger.Log("[WINDEBUGHID][" + ReInput.realTime.ToString("f3") + "] " + message, true);
    }
    #endregion
}
