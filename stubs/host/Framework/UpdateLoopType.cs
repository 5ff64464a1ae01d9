// Stand-in for the framework core's update loop kind (UpdateLoopType).
namespace Rewired {
    public enum UpdateLoopType {
        Update = 0,
        FixedUpdate = 1,
        OnGUI = 2,
    }
}
