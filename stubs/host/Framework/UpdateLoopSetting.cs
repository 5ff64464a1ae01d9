// Stand-in for the framework core's update loop flags (Config.UpdateLoopSetting).
namespace Rewired.Config {
    [System.Flags]
    public enum UpdateLoopSetting {
        None = 0,
        Update = 1,
        FixedUpdate = 2,
        OnGUI = 4,
    }
}
