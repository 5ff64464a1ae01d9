/*
 * Debug logging wrappers that add a prefix to each message and forward it to Rewired.Logger.
 * Conditional removes every call unless STEAM_DEBUG is defined where the caller is compiled.
 */
using System.Diagnostics;

internal static class SteamDebugLog
{
    [Conditional("STEAM_DEBUG")]
    public static void Log(object message)
    {
        // A null message becomes empty, so only the prefix is logged.
        if (message == null)
            message = string.Empty;
        Rewired.Logger.Log("[STEAMDEBUG] " + message);
    }

    [Conditional("STEAM_DEBUG")]
    public static void LogWarning(object message)
    {
        if (message == null)
            message = string.Empty;
        Rewired.Logger.LogWarning("[STEAMDEBUG] " + message);
    }

    [Conditional("STEAM_DEBUG")]
    public static void LogError(object message)
    {
        if (message == null)
            message = string.Empty;
        Rewired.Logger.LogError("[STEAMDEBUG] " + message);
    }
}
