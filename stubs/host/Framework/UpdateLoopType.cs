// Stand-in for the framework core's update loop kind (Rewired.UpdateLoopType).
namespace Rewired {
    public enum UpdateLoopType {
        Update = 0,
        FixedUpdate = 1,
        OnGUI = 2,
    }
}
