using System.Diagnostics;

// Compiler-optimized Logging

/// <summary>
/// Logging methods.
/// </summary>
internal static class DebugLogger {
	/// <summary>
	/// Logs a Rewired engine message.
	/// </summary>
	/// <param name="log">The log value.</param>
	[Conditional("WINDEBUG")]
	public static void LogDebugMessage(object log) {
		// Calls to these helpers, including evaluation of their arguments, are removed at compile
		// time unless the matching symbol is defined. A null log prints only the tag and time.
		if(log == null) {
			log = string.Empty;
		}
		// The time uses three decimals in the current culture, so 12.3456 becomes "12.346".
		Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + log, true);
	}
	
	/// <summary>
	/// Logs a Rewired engine warning.
	/// </summary>
	/// <param name="log">The log value.</param>
	[Conditional("WINDEBUG")]
	public static void LogDebugWarning(object log) {
		if(log == null) {
			log = string.Empty;
		}
		Rewired.Logger.LogWarning("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + log, true);
	}
	
	/// <summary>
	/// Logs a Rewired engine error.
	/// </summary>
	/// <param name="log">The log value.</param>
	[Conditional("WINDEBUG")]
	public static void LogDebugError(object log) {
		if(log == null) {
			log = string.Empty;
		}
		Rewired.Logger.LogError("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + log, true);
	}


	/// <summary>
	/// Logs a Rewired engine message
	/// </summary>
	/// <param name="log">The log value.</param>
	[Conditional("WINDEBUGDEEP")]
	public static void LogDeepDebugMessage(object log) {
		if(log == null) {
			log = string.Empty;
		}
		// Deep output carries the same [WINDEBUG] tag as the general helpers, so the tag alone
		// does not tell them apart.
		Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + log, true);
	}
	
	/// <summary>
	/// Logs a Rewired engine warning.
	/// </summary>
	/// <param name="log">The log value.</param>
	[Conditional("WINDEBUGDEEP")]
	public static void LogDeepDebugWarning(object log) {
		if(log == null) {
			log = string.Empty;
		}
		Rewired.Logger.LogWarning("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + log, true);
	}
	
	/// <summary>
	/// Logs a Rewired engine error.
	/// </summary>
	/// <param name="log">The log value.</param>
	[Conditional("WINDEBUGDEEP")]
	public static void LogDeepDebugError(object log) {
		if(log == null) {
			log = string.Empty;
		}
		Rewired.Logger.LogError("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + log, true);
	}

	/// <summary>
	/// Logs a Rewired engine message indicating data has been provided to an update method every frame.
	/// </summary>
	/// <param name="log">The log value.</param>
	[Conditional("WINDEBUGDEEPUPDATE")]
	public static void LogUpdateDebugMessage(object log) {
		if(log == null) {
			log = string.Empty;
		}
		// Called every frame, so enabling WINDEBUGDEEPUPDATE writes one line per call per frame.
		Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + log, true);
	}

	/// <summary>
	/// Logs a Rewired engine message
	/// </summary>
	/// <param name="log">The log value.</param>
	[Conditional("WINDEBUGHID")]
	public static void LogHidDebugMessage(object log) {
		if(log == null) {
			log = string.Empty;
		}
		// Device-level output has its own [WINDEBUGHID] tag.
		Rewired.Logger.Log("[WINDEBUGHID][" + Rewired.ReInput.realTime.ToString("f3") + "] " + log, true);
	}

}
