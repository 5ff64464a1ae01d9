// Stand-in for the framework core's input source interface (Rewired.Interfaces.IInputSource).
namespace Rewired.Interfaces {
    public interface IInputSource {
    }
}
