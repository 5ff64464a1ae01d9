// Stand-in for the framework core's unified keyboard interface (Rewired.Interfaces.IUnifiedKeyboardSource):
// what the host calls on the plug-in's keyboard.
namespace Rewired.Interfaces {
    public interface IUnifiedKeyboardSource {
        void UpdateInputData(ControllerDataUpdater dataUpdater);
        void Clear();
    }
}
