/*
 * Sends debug text to Rewired's Logger, prefixed with a tag and ReInput.realTime written to three
 * decimals, so 12.5 seconds shows as "[WINDEBUG][12.500] ". Each method is Conditional, so its
 * calls, argument evaluation included, compile away unless the calling build defines the matching
 * symbol. A null message becomes an empty string.
 */
using System.Diagnostics;
using Rewired;

/// <summary>
/// Internal debug class.
/// </summary>
internal static class DebugLog {

	[Conditional("WINDEBUG")]
	public static void LogDebug(object message) {
		Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + (message != null ? message : string.Empty), true);
	}

	[Conditional("WINDEBUG")]
	public static void LogWarning(object message) {
		Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + (message != null ? message : string.Empty), true);
	}

	[Conditional("WINDEBUG")]
	public static void LogError(object message) {
		Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + (message != null ? message : string.Empty), true);
	}

	/// <summary>
	/// WINDEBUGDEEP is a separate symbol, so these deeper messages can be turned on without
	/// WINDEBUG, and the reverse.
	/// </summary>
	[Conditional("WINDEBUGDEEP")]
	public static void LogDeepDebug(object message) {
		Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + (message != null ? message : string.Empty), true);
	}

	[Conditional("WINDEBUGDEEP")]
	public static void LogDeepWarning(object message) {
		Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + (message != null ? message : string.Empty), true);
	}

	[Conditional("WINDEBUGDEEP")]
	public static void LogDeepError(object message) {
		Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + (message != null ? message : string.Empty), true);
	}

	[Conditional("WINDEBUGDEEPUPDATE")]
	public static void LogUpdate(object message) {
		Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + (message != null ? message : string.Empty), true);
	}

	/// <summary>
	/// Only this method uses the "[WINDEBUGHID]" tag.
	/// </summary>
	[Conditional("WINDEBUGHID")]
	public static void LogHidden(object message) {
		Logger.Log("[WINDEBUGHID][" + ReInput.realTime.ToString("f3") + "] " + (message != null ? message : string.Empty), true);
	}
}
