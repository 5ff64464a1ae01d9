// Stand-in for the framework core's enum of editor platforms (None = running as a player, not in an editor).
namespace Rewired.Platforms {
    public enum EditorPlatform {
        None = 0,
        Windows = 1,
    }
}
