using System.Diagnostics;

/// <summary>
/// Calls to these methods are removed at compile time unless STEAM_DEBUG is defined, so their
/// arguments are not even evaluated in other builds.
/// </summary>
static class SteamDebugLog
{
    // make sure the compiler defines the prerpreprocess marco STEAM_DEBUG if this behavior is wanted
    [Conditional("STEAM_DEBUG")]
    public static void LogSteamDebug(object message)
    {
        // A null argument is replaced with an empty string, so the call logs the bare prefix
        // instead of throwing on ToString.
        if (message == null)
            message ??= string.Empty;
        Rewired.Logger.Log("[STEAMDEBUG] " + message.ToString());
    }
    // make sure the compiler defines the prerpreprocess marco STEAM_DEBUG if this behavior is wanted
    [Conditional("STEAM_DEBUG")]

    public static void LogSteamWarning(object message)
    {
        // Same null handling as LogSteamDebug, routed to the warning log.
        if (message == null)
            message ??= string.Empty;
        Rewired.Logger.LogWarning("[STEAMDEBUG] " + message.ToString());
    }

    // make sure the compiler defines the prerpreprocess marco STEAM_DEBUG if this behavior is wanted
    [Conditional("STEAM_DEBUG")]
    public static void LogSteamError(object message)
    {
        // Same null handling as LogSteamDebug, routed to the error log.
        if (message == null)
            message ??= string.Empty;
        Rewired.Logger.LogError("[STEAMDEBUG] " + message.ToString());
    }
}
