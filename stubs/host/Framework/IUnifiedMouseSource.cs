// Stand-in for the framework core's unified mouse interface (Rewired.Interfaces.IUnifiedMouseSource): what
// the host calls on the plug-in's mouse.
namespace Rewired.Interfaces {
    public interface IUnifiedMouseSource {
        void UpdateInputData(ControllerDataUpdater dataUpdater);
        void Clear();
    }
}
