/*
 * Sends diagnostic messages to Rewired's logger, each prefixed with a tag and the current Rewired
 * real time. Each method is bound to a conditional compilation symbol, so it is logged only in
 * builds that define that symbol.
 */
using UnityEngine;
using System.Diagnostics;

internal static class DebugLogger {

	/// <summary>
	/// Because of [Conditional], calls to this method, including evaluation of their arguments, are
	/// removed at compile time unless WINDEBUG is defined where the call is made.
	/// </summary>
	[Conditional("WINDEBUG")]
    public static void LogDebugMessage(object msg) {
        // A null message logs only the prefix, such as "[WINDEBUG][12.346] ".
        if (msg == null) msg = string.Empty;
        // The time is formatted with three decimals, so 12.3456 becomes "12.346".
        Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + msg, true);
    }

	[Conditional("WINDEBUG")]
    public static void LogWarningMessage(object msg) {
        if (msg == null) msg = string.Empty;
        Rewired.Logger.LogWarning("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + msg, true);
    }

	[Conditional("WINDEBUG")]
    public static void LogErrorMessage(object msg) {
        if (msg == null) msg = string.Empty;
        Rewired.Logger.LogError("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + msg, true);
    }

	/// <summary>
	/// These deep variants need WINDEBUGDEEP but keep the plain [WINDEBUG] tag, so their output
	/// looks the same as the basic methods' output.
	/// </summary>
	[Conditional("WINDEBUGDEEP")]
    public static void LogDeepMessage(object msg) {
        if (msg == null) msg = string.Empty;
        Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + msg, true);
    }

	[Conditional("WINDEBUGDEEP")]
    public static void LogDeepWarningMessage(object msg) {
        if (msg == null) msg = string.Empty;
        Rewired.Logger.LogWarning("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + msg, true);
    }

	[Conditional("WINDEBUGDEEP")]
    public static void LogDeepErrorMessage(object msg) {
        if (msg == null) msg = string.Empty;
        Rewired.Logger.LogError("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + msg, true);
    }

	/// <summary>
	/// This method depends only on WINDEBUGDEEPUPDATE, not on WINDEBUGDEEP.
	/// </summary>
	[Conditional("WINDEBUGDEEPUPDATE")]
    public static void LogUpdateMessage(object msg) {
        if (msg == null) msg = string.Empty;
        Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + msg, true);
    }

	/// <summary>
	/// Only HID messages carry the separate [WINDEBUGHID] tag.
	/// </summary>
	[Conditional("WINDEBUGHID")]
    public static void LogHidMessage(object msg) {
        if (msg == null) msg = string.Empty;
        Rewired.Logger.Log("[WINDEBUGHID][" + Rewired.ReInput.realTime.ToString("f3") + "] " + msg, true);
    }
}
