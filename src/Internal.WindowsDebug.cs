using System.Diagnostics;
using Rewired;


#pragma warning disable 1591

/// <summary>
/// Every method here carries [Conditional], so without its build symbol the compiler drops the call
/// and the evaluation of its argument. Building a message therefore costs nothing in normal builds.
/// </summary>
internal static class WindowsDebug {
    /// <summary>
    /// The time prefix uses "f3", so a realTime of 12.3456 prints as "12.346". The decimal
    /// separator follows the current culture.
    /// </summary>
    [Conditional("WINDEBUG")] public static void DebugLog(object message) { if(message == null) message = string.Empty; Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUG")] public static void DebugLogWarning(object message) { if(message == null) message = string.Empty; Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUG")] public static void DebugLogError(object message) { if(message == null) message = string.Empty; Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUGDEEP")] public static void DeepDebugLog(object message) { if(message == null) message = string.Empty; Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUGDEEP")] public static void DeepDebugLogWarning(object message) { if(message == null) message = string.Empty; Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUGDEEP")] public static void DeepDebugLogError(object message) { if(message == null) message = string.Empty; Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUGDEEPUPDATE")] public static void DeepUpdateDebugLog(object message) { if(message == null) message = string.Empty; Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
    [Conditional("WINDEBUGHID")] public static void HidDebugLog(object message) { if(message == null) message = string.Empty; Logger.Log("[WINDEBUGHID][" + ReInput.realTime.ToString("f3") + "] " + message, true); }
}
