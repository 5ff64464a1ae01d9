// Stand-in for the framework core's input source interface (Interfaces.IInputSource).
namespace Rewired.Interfaces {
    public interface IInputSource {
    }
}
