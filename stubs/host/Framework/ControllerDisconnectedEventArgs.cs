// Stand-in for the framework core's disconnect notice (ControllerDisconnectedEventArgs): a data holder.
namespace Rewired {
    public class ControllerDisconnectedEventArgs {
        public readonly int joystickId;
        public ControllerDisconnectedEventArgs(int joystickId) { this.joystickId = joystickId; }
    }
}
