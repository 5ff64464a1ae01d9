// Stand-in for the framework core's hardware description of a controller (Rewired.BridgedControllerHWInfo).
namespace Rewired {
    public class BridgedControllerHWInfo {
    }
}
