// Stand-in for the framework core's element kind (ControllerElementType).
namespace Rewired {
    public enum ControllerElementType {
        Axis = 0,
        Button = 1,
    }
}
