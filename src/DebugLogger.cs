/*
 * Wraps Rewired's Logger in debug-only methods that prefix each message with a tag and
 * ReInput.realTime to three decimals. Each method has a Conditional attribute, so the compiler
 * drops calls to it, along with their argument evaluation, unless the calling code defines the
 * matching symbol. Four symbols gate separate levels of detail.
 */
using System.Diagnostics;
using Rewired;

internal static class DebugLogger
{
	[Conditional("WINDEBUG")]
	public static void DebugLog(object message)
		{
		// A null message becomes empty, so the line still shows the tag and timestamp; at realTime
		// 12.34567 it begins "[WINDEBUG][12.346] ".
		if (message == null)
			{
			message = string.Empty;
			}
		Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
	}

	[Conditional("WINDEBUG")]
	public static void DebugLogWarning(object message)
		{
		if (message == null)
			{
			message = string.Empty;
			}
		Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
	}

	[Conditional("WINDEBUG")]
	public static void DebugLogError(object message)
		{
		if (message == null)
			{
			message = string.Empty;
			}
		Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
	}

	[Conditional("WINDEBUGDEEP")]
	public static void DeepDebugLog(object message)
		{
		if (message == null)
			{
			message = string.Empty;
			}
		// The deep variants reuse the "[WINDEBUG]" tag, so only the gating symbol sets them apart.
		Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
	}

	[Conditional("WINDEBUGDEEP")]
	public static void DeepDebugLogWarning(object message)
		{
		if (message == null)
			{
			message = string.Empty;
			}
		Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
	}

	[Conditional("WINDEBUGDEEP")]
	public static void DeepDebugLogError(object message)
		{
		if (message == null)
			{
			message = string.Empty;
			}
		Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
	}

	[Conditional("WINDEBUGDEEPUPDATE")]
	public static void UpdateDebugLog(object message)
		{
		if (message == null)
			{
			message = string.Empty;
			}
		Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
	}

	[Conditional("WINDEBUGHID")]
	public static void HidDebugLog(object message)
		{
		if (message == null)
			{
			message = string.Empty;
			}
		// HID messages get their own "[WINDEBUGHID]" tag.
		Logger.Log("[WINDEBUGHID][" + ReInput.realTime.ToString("f3") + "] " + message, true);
	}

}
