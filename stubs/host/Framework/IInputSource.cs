// Stand-in for the framework core's input source interface (Rewired.Interfaces.IInputSource): what the host
// calls on a platform input source each frame.
namespace Rewired.Interfaces {
    public interface IInputSource {
        void Update();
        void UpdateDevices(Rewired.UpdateLoopType updateLoop);
        void UpdateFinished();
    }
}
