/// <summary>
/// Every method is marked Conditional, so when its symbol is undefined the compiler drops the call
/// and its argument expressions at each call site; callers must not rely on side effects inside the
/// argument.
/// </summary>
internal static class DebugLogger {
    [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
    public static void DebugLog(object a) {
        // A null message becomes empty text, so the entry still shows the prefix and time instead
        // of throwing on ToString.
        if (a == null) {
            a = string.Empty;
        }
        string[] d = new string[4];
        d[0] = "[WINDEBUG][";
        // The "f3" format fixes three decimals, for example 12.3456 seconds prints as 12.346.
        d[1] = Rewired.ReInput.realTime.ToString("f3");
        d[2] = "] ";
        d[3] = a.ToString();
        Rewired.Logger.Log(string.Concat(d), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
    public static void DebugLogWarning(object a) {
        if (a == null) {
            a = string.Empty;
        }
        string[] d = new string[4];
        d[0] = "[WINDEBUG][";
        d[1] = Rewired.ReInput.realTime.ToString("f3");
        d[2] = "] ";
        d[3] = a.ToString();
        Rewired.Logger.LogWarning(string.Concat(d), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
    public static void DebugLogError(object a) {
        if (a == null) {
            a = string.Empty;
        }
        string[] d = new string[4];
        d[0] = "[WINDEBUG][";
        d[1] = Rewired.ReInput.realTime.ToString("f3");
        d[2] = "] ";
        d[3] = a.ToString();
        Rewired.Logger.LogError(string.Concat(d), true);
    }
    /// <summary>
    /// Deep entries reuse the same prefix as regular ones, so only the WINDEBUGDEEP symbol, not the
    /// text, tells them apart.
    /// </summary>
    [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
    public static void DeepDebugLog(object a) {
        if (a == null) {
            a = string.Empty;
        }
        string[] d = new string[4];
        d[0] = "[WINDEBUG][";
        d[1] = Rewired.ReInput.realTime.ToString("f3");
        d[2] = "] ";
        d[3] = a.ToString();
        Rewired.Logger.Log(string.Concat(d), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
    public static void DeepDebugLogWarning(object a) {
        if (a == null) {
            a = string.Empty;
        }
        string[] d = new string[4];
        d[0] = "[WINDEBUG][";
        d[1] = Rewired.ReInput.realTime.ToString("f3");
        d[2] = "] ";
        d[3] = a.ToString();
        Rewired.Logger.LogWarning(string.Concat(d), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
    public static void DeepDebugLogError(object a) {
        if (a == null) {
            a = string.Empty;
        }
        string[] d = new string[4];
        d[0] = "[WINDEBUG][";
        d[1] = Rewired.ReInput.realTime.ToString("f3");
        d[2] = "] ";
        d[3] = a.ToString();
        Rewired.Logger.LogError(string.Concat(d), true);
    }
    /// <summary>
    /// Per-update output has its own symbol so frequent messages can stay off while regular and
    /// deep logging run.
    /// </summary>
    [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEPUPDATE")]
    public static void DeepUpdateDebugLog(object a) {
        if (a == null) {
            a = string.Empty;
        }
        string[] d = new string[4];
        d[0] = "[WINDEBUG][";
        d[1] = Rewired.ReInput.realTime.ToString("f3");
        d[2] = "] ";
        d[3] = a.ToString();
        Rewired.Logger.Log(string.Concat(d), true);
    }
    [System.Diagnostics.ConditionalAttribute("WINDEBUGHID")]
    public static void HidDebugLog(object a) {
        if (a == null) {
            a = string.Empty;
        }
        string[] d = new string[4];
        // Device-level entries carry a distinct prefix, making them filterable apart from the
        // other levels.
        d[0] = "[WINDEBUGHID][";
        d[1] = Rewired.ReInput.realTime.ToString("f3");
        d[2] = "] ";
        d[3] = a.ToString();
        Rewired.Logger.Log(string.Concat(d), true);
    }
}
