/*
 * Provides debug logging that the compiler removes entirely unless a matching symbol is defined.
 * Each method swaps a null message for an empty string, adds a tag and ReInput.realTime formatted
 * to three decimals, and passes the text to Rewired.Logger at normal, warning or error level.
 */
using UnityEngine;
using System.Runtime.CompilerServices;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Platforms.Windows;
using System.Diagnostics;
using WinStructures = Rewired.Utils.Platforms.Windows.Structures;

static class DebugLogger
{
	/// <summary>
	/// Because of Conditional, callers built without WINDEBUG lose both the call and the evaluation
	/// of its argument, so building the message costs nothing then.
	/// </summary>
	[Conditional("WINDEBUG")]
	public static void WriteDebug(object u) { if (u == null) u = string.Empty; Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + u, true); }
	[Conditional("WINDEBUG")]
	public static void WriteDebugWarning(object u) { if (u == null) u = string.Empty; Rewired.Logger.LogWarning("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + u, true); }
	[Conditional("WINDEBUG")]
	public static void WriteDebugError(object u) { if (u == null) u = string.Empty; Rewired.Logger.LogError("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + u, true); }
	/// <summary>
	/// Needs WINDEBUGDEEP, which is separate from WINDEBUG, yet writes the same [WINDEBUG] tag; a
	/// realTime of 12.3456 shows as 12.346.
	/// </summary>
	[Conditional("WINDEBUGDEEP")]
	public static void WriteDeepDebug(object u) { if (u == null) u = string.Empty; Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + u, true); }
	[Conditional("WINDEBUGDEEP")]
	public static void WriteDeepDebugWarning(object u) { if (u == null) u = string.Empty; Rewired.Logger.LogWarning("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + u, true); }
	[Conditional("WINDEBUGDEEP")]
	public static void WriteDeepDebugError(object u) { if (u == null) u = string.Empty; Rewired.Logger.LogError("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + u, true); }
	[Conditional("WINDEBUGDEEPUPDATE")]
	public static void WriteDeepUpdateDebug(object u) { if (u == null) u = string.Empty; Rewired.Logger.Log("[WINDEBUG][" + Rewired.ReInput.realTime.ToString("f3") + "] " + u, true); }
	/// <summary>
	/// Only this method uses the [WINDEBUGHID] tag.
	/// </summary>
	[Conditional("WINDEBUGHID")]
	public static void WriteHidDebug(object u) { if (u == null) u = string.Empty; Rewired.Logger.Log("[WINDEBUGHID][" + Rewired.ReInput.realTime.ToString("f3") + "] " + u, true); }
}
