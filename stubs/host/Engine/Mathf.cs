// Stand-in for the engine's math helpers (UnityEngine.Mathf): the called members only.
namespace UnityEngine {
    public static class Mathf {
        public static int Min(int a, int b) { return a < b ? a : b; }
    }
}
