// Stand-in for the framework core's unified keyboard interface (Rewired.Interfaces.IUnifiedKeyboardSource).
namespace Rewired.Interfaces {
    public interface IUnifiedKeyboardSource {
    }
}
