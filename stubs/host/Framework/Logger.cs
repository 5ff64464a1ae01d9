// Stand-in for the framework core's logger: prints to the console.
namespace Rewired {
    public static class Logger {
        public static void LogError(object message) { System.Console.WriteLine("error: " + message); }
    }
}
