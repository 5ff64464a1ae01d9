// Stand-in for the engine's Application class (named by the message window; no member is called).
namespace UnityEngine {
    public static class Application {
    }
}
