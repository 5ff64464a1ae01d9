// Stand-in for the framework core's thread-safe engine input (Rewired.ThreadSafeUnityInput): the mouse
// position the engine reports, watched while a mouse source runs.
namespace Rewired {
    public static class ThreadSafeUnityInput {
        public sealed class Mouse {
            int monitors;
            public bool isMonitoring { get { return monitors > 0; } }
            public void Monitor(bool enable) { monitors += enable ? 1 : -1; }
            public UnityEngine.Vector2 mousePosition { get { return new UnityEngine.Vector2(0f, 0f); } }
        }

        public static readonly Mouse mouse = new Mouse();
    }
}
