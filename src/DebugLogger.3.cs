/// <summary>
/// Writes timestamped debug messages through Rewired's Logger. Each method turns a null message
/// into an empty string, then joins a bracketed tag, the current ReInput.realTime to three
/// decimals, and the message text, and passes the result to Log, LogWarning or LogError. Each
/// method has a Conditional attribute, so calls to it are compiled only where WINDEBUG,
/// WINDEBUGDEEP, WINDEBUGDEEPUPDATE or WINDEBUGHID is defined. The methods share no state and need
/// no call order.
/// </summary>
internal static class DebugLogger {
    /// <summary>
    /// When the symbol is not defined, the compiler drops the whole call, including evaluation of
    /// its argument, so building a costly message at a call site costs nothing in such builds.
    /// </summary>
    [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
    public static void DebugLog(object message) {
        // Replacing null with an empty string keeps the later ToString call from throwing, so a
        // null message gives a line that ends right after the timestamp.
        if (message == null) {
            message = string.Empty;
        }
        string[] parts = new string[4];
        parts[0] = "[WINDEBUG][";
        // The "f3" format gives fixed-point with three decimals in the current culture, so 12.3456
        // becomes "12.346".
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message.ToString();
        // For example, message "connected" at realTime 5.5 produces "[WINDEBUG][5.500] connected".
        Rewired.Logger.Log(string.Concat(parts), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
    public static void DebugLogWarning(object message) {
        if (message == null) {
            message = string.Empty;
        }
        string[] parts = new string[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message.ToString();
        Rewired.Logger.LogWarning(string.Concat(parts), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
    public static void DebugLogError(object message) {
        if (message == null) {
            message = string.Empty;
        }
        string[] parts = new string[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message.ToString();
        Rewired.Logger.LogError(string.Concat(parts), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
    public static void DeepDebugLog(object message) {
        if (message == null) {
            message = string.Empty;
        }
        string[] parts = new string[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message.ToString();
        Rewired.Logger.Log(string.Concat(parts), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
    public static void DeepDebugLogWarning(object message) {
        if (message == null) {
            message = string.Empty;
        }
        string[] parts = new string[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message.ToString();
        Rewired.Logger.LogWarning(string.Concat(parts), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
    public static void DeepDebugLogError(object message) {
        if (message == null) {
            message = string.Empty;
        }
        string[] parts = new string[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message.ToString();
        Rewired.Logger.LogError(string.Concat(parts), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEPUPDATE")]
    public static void DeepUpdateDebugLog(object message) {
        if (message == null) {
            message = string.Empty;
        }
        string[] parts = new string[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message.ToString();
        Rewired.Logger.Log(string.Concat(parts), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUGHID")]
    public static void HidDebugLog(object message) {
        if (message == null) {
            message = string.Empty;
        }
        string[] parts = new string[4];
        // This is the only method with the [WINDEBUGHID] tag.
        parts[0] = "[WINDEBUGHID][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message.ToString();
        Rewired.Logger.Log(string.Concat(parts), true);
    }
}
