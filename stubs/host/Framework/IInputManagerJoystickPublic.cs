// Stand-in for the framework core's public view of a platform manager's joystick (Interfaces.IInputManagerJoystickPublic):
// what the host reads about it.
namespace Rewired.Interfaces {
    public interface IInputManagerJoystickPublic {
        string name { get; }
        long? systemId { get; }
        int unityId { get; }
        System.Guid instanceGuid { get; }
        System.Guid persistentGuid { get; }
        Rewired.Controller.Extension extension { get; }
        void SetVibration(float amount, int motorIndex);
        void StopVibration();
    }
}
