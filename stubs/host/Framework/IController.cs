// Stand-in for the framework core's view of a Windows Gaming Input controller that the plug-in hands it:
// the members the host (example, tests) calls.
namespace Rewired.Platforms.Microsoft.WindowsGamingInput {
    public interface IController {
        int DeviceIndex { get; }
        int GetButtonCount();
        int GetAxisCount();
        bool IsButtonPressed(int index);
        float GetAxisValue(int index);
        void Update(UpdateLoopType updateLoop);
    }
}
