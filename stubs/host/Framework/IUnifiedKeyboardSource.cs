// Stand-in for the framework core's unified keyboard interface (Interfaces.IUnifiedKeyboardSource).
namespace Rewired.Interfaces {
    public interface IUnifiedKeyboardSource {
    }
}
