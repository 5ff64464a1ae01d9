/*
 * Debug logging helpers that forward messages to Rewired.Logger, each prefixed with a channel tag
 * and ReInput.realTime. Every method carries a Conditional attribute, so calls to it are compiled
 * out unless the matching symbol is defined where the call is compiled.
 */
using Rewired;
using Rewired.Internal;
using Rewired.Utils.Interfaces;

internal static class DebugLogger {

        // METHODS

        [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
        public static void LogDebug(object message) {
            if(message == null) message = string.Empty;
            // The "f3" format gives three decimal places, so a realTime of 12.3456 prints as
            // "[WINDEBUG][12.346] " before the message.
            Rewired.Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
        }

        /// <summary>
        /// Same prefix as LogDebug, but it is routed through LogWarning, so the only difference
        /// from LogDebug is the severity.
        /// </summary>
        [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
        public static void LogDebugWarning(object message) {
            if(message == null) message = string.Empty;
            Rewired.Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
        }

        [System.Diagnostics.ConditionalAttribute("WINDEBUG")]
        public static void LogDebugError(object message) {
            if(message == null) message = string.Empty;
            Rewired.Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
        }

        /// <summary>
        /// The deep methods need WINDEBUGDEEP but still write the "[WINDEBUG]" tag, so their output
        /// cannot be told apart from LogDebug output by prefix.
        /// </summary>
        [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
        public static void LogDeepDebug(object message) {
            if(message == null) message = string.Empty;
            Rewired.Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
        }

        [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
        public static void LogDeepWarning(object message) {
            if(message == null) message = string.Empty;
            Rewired.Logger.LogWarning("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
        }

        [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEP")]
        public static void LogDeepError(object message) {
            if(message == null) message = string.Empty;
            Rewired.Logger.LogError("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
        }

        /// <summary>
        /// Gated by its own symbol, WINDEBUGDEEPUPDATE, which is separate from WINDEBUGDEEP.
        /// </summary>
        [System.Diagnostics.ConditionalAttribute("WINDEBUGDEEPUPDATE")]
        public static void LogDeepUpdate(object message) {
            if(message == null) message = string.Empty;
            Rewired.Logger.Log("[WINDEBUG][" + ReInput.realTime.ToString("f3") + "] " + message, true);
        }

        /// <summary>
        /// This is the only method with the distinct "[WINDEBUGHID]" tag, and it is enabled by
        /// WINDEBUGHID.
        /// </summary>
        [System.Diagnostics.ConditionalAttribute("WINDEBUGHID")]
        public static void LogHid(object message) {
            if(message == null) message = string.Empty;
            Rewired.Logger.Log("[WINDEBUGHID][" + ReInput.realTime.ToString("f3") + "] " + message, true);
        }
}
