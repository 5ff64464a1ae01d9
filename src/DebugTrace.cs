/// <summary>
/// Writes timestamped diagnostic messages through Rewired's logger. Each method carries a
/// Conditional attribute, so it is compiled in only when its own symbol (WINDEBUG, WINDEBUGDEEP,
/// WINDEBUGDEEPUPDATE or WINDEBUGHID) is defined. Every message is built as a tag, the current
/// Rewired real time and then the message.
/// </summary>
internal static class DebugTrace {

    /// <summary>
    /// When WINDEBUG is not defined where the call is made, the compiler drops the call along with
    /// its argument expressions, so side effects inside the arguments never run.
    /// </summary>
    [System.Diagnostics.Conditional("WINDEBUG")]
    public static void Log(object message) {
        // A null message produces just the prefix, for example "[WINDEBUG][12.345] ".
        if (message == null) {
            message = string.Empty;
        }

        object[] parts = new object[4];
        parts[0] = "[WINDEBUG][";
        // "f3" rounds to three decimals, so 12.3456 becomes "12.346". It uses the current culture,
        // so the decimal separator can be a comma.
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message;

        Rewired.Logger.Log((object)string.Concat(parts), true);
    }

    [System.Diagnostics.Conditional("WINDEBUG")]
    public static void LogWarning(object message) {
        if (message == null) {
            message = string.Empty;
        }

        object[] parts = new object[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message;

        Rewired.Logger.LogWarning((object)string.Concat(parts), true);
    }

    [System.Diagnostics.Conditional("WINDEBUG")]
    public static void LogError(object message) {
        if (message == null) {
            message = string.Empty;
        }

        object[] parts = new object[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message;

        Rewired.Logger.LogError((object)string.Concat(parts), true);
    }

    /// <summary>
    /// The deep variants use their own symbol but the same "[WINDEBUG]" tag, so their output cannot
    /// be told apart from Log's.
    /// </summary>
    [System.Diagnostics.Conditional("WINDEBUGDEEP")]
    public static void DeepLog(object message) {
        if (message == null) {
            message = string.Empty;
        }

        object[] parts = new object[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message;

        Rewired.Logger.Log((object)string.Concat(parts), true);
    }

    [System.Diagnostics.Conditional("WINDEBUGDEEP")]
    public static void DeepLogWarning(object message) {
        if (message == null) {
            message = string.Empty;
        }

        object[] parts = new object[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message;

        Rewired.Logger.LogWarning((object)string.Concat(parts), true);
    }

    [System.Diagnostics.Conditional("WINDEBUGDEEP")]
    public static void DeepLogError(object message) {
        if (message == null) {
            message = string.Empty;
        }

        object[] parts = new object[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message;

        Rewired.Logger.LogError((object)string.Concat(parts), true);
    }

    /// <summary>
    /// This is gated separately by WINDEBUGDEEPUPDATE, which lets per-update logging be switched on
    /// apart from the other deep logs.
    /// </summary>
    [System.Diagnostics.Conditional("WINDEBUGDEEPUPDATE")]
    public static void UpdateLog(object message) {
        if (message == null) {
            message = string.Empty;
        }

        object[] parts = new object[4];
        parts[0] = "[WINDEBUG][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message;

        Rewired.Logger.Log((object)string.Concat(parts), true);
    }

    [System.Diagnostics.Conditional("WINDEBUGHID")]
    public static void HidLog(object message) {
        if (message == null) {
            message = string.Empty;
        }

        object[] parts = new object[4];
        // Only HidLog uses a different tag, which lets HID output be filtered on its own.
        parts[0] = "[WINDEBUGHID][";
        parts[1] = Rewired.ReInput.realTime.ToString("f3");
        parts[2] = "] ";
        parts[3] = message;

        Rewired.Logger.Log((object)string.Concat(parts), true);
    }
}
