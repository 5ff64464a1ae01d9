/*
 * Provides logging helpers that prefix each message with a tag and ReInput.realTime to three
 * decimals, then pass it to Logger.Log, LogWarning or LogError with true. Each method has a
 * Conditional attribute, so the compiler drops calls to it unless the calling code defines the
 * matching symbol: WINDEBUG, WINDEBUGDEEP, WINDEBUGDEEPUPDATE or WINDEBUGHID.
 */
using Rewired;
using System.Diagnostics;

internal static class DebugLogging
{
    // Methods
    [Conditional("WINDEBUG")]
    public static void LogDebug(object a)
    {
        // A null message becomes an empty string, so the prefix is still logged; at realTime
        // 12.3456 the line reads "[WINDEBUG][12.346] ".
        if (a == null)
        {
            a = string.Empty;
        }
        Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + a, true);
    }

    [Conditional("WINDEBUG")]
    public static void LogDebugWarning(object a)
    {
        if (a == null)
        {
            a = string.Empty;
        }
        Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + a, true);
    }

    [Conditional("WINDEBUG")]
    public static void LogDebugError(object a)
    {
        if (a == null)
        {
            a = string.Empty;
        }
        Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + a, true);
    }

    /// <summary>
    /// The deep and update variants use the same "[WINDEBUG]" tag, so their output cannot be told
    /// apart from LogDebug by prefix.
    /// </summary>
    [Conditional("WINDEBUGDEEP")]
    public static void LogDeepDebug(object a)
    {
        if (a == null)
        {
            a = string.Empty;
        }
        Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + a, true);
    }

    [Conditional("WINDEBUGDEEP")]
    public static void LogDeepDebugWarning(object a)
    {
        if (a == null)
        {
            a = string.Empty;
        }
        Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + a, true);
    }

    [Conditional("WINDEBUGDEEP")]
    public static void LogDeepDebugError(object a)
    {
        if (a == null)
        {
            a = string.Empty;
        }
        Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + a, true);
    }

    [Conditional("WINDEBUGDEEPUPDATE")]
    public static void LogUpdateDebug(object a)
    {
        if (a == null)
        {
            a = string.Empty;
        }
        Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + a, true);
    }

    [Conditional("WINDEBUGHID")]
    public static void LogHidDebug(object a)
    {
        if (a == null)
        {
            a = string.Empty;
        }
        // Only this method tags its output "[WINDEBUGHID]".
        Logger.Log("[WINDEBUGHID][" + ReInput.realTime.ToString("f3") + "] " + a, true);
    }
}
