// Stand-in for the framework core's public view of a platform manager's joystick (Interfaces.IInputManagerJoystickPublic):
// what the host reads about it.
namespace Rewired.Interfaces {
    public interface IInputManagerJoystickPublic {
        string name { get; }
        long? systemId { get; }
    }
}
