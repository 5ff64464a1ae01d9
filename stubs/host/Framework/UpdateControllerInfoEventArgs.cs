// Stand-in for the framework core's controller info notice (UpdateControllerInfoEventArgs): carries
// the joystick whose identity the plug-in reports.
namespace Rewired {
    public class UpdateControllerInfoEventArgs {
        public readonly Rewired.Interfaces.IInputManagerJoystickPublic joystick;
        public UpdateControllerInfoEventArgs(Rewired.Interfaces.IInputManagerJoystickPublic joystick) { this.joystick = joystick; }
    }
}
