// Stand-in for the framework core's logger (Logger): prints what the plug-in logs.
namespace Rewired {
    public static class Logger {
        public static void Log(object message) { System.Console.WriteLine("[log] " + message); }
        public static void Log(object message, bool requiredThreadSafety) { Log(message); }
        public static void LogWarning(object message) { System.Console.WriteLine("[warning] " + message); }
        public static void LogWarning(object message, bool requiredThreadSafety) { LogWarning(message); }
        public static void LogError(object message) { System.Console.WriteLine("[error] " + message); }
        public static void LogError(object message, bool requiredThreadSafety) { LogError(message); }
    }
}
