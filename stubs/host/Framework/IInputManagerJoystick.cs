// Stand-in for the framework core's interface of a joystick a platform manager keeps (Interfaces.IInputManagerJoystick).
namespace Rewired.Interfaces {
    public interface IInputManagerJoystick {
        int rewiredId { get; set; }
    }
}
