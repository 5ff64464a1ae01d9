// Stand-in for the framework core's engine facts (whether the player runs in the editor).
namespace Rewired.Utils {
    public static class UnityTools {
        public static bool isEditor { get { return Rewired.ReInput.isEditor; } }
    }
}
