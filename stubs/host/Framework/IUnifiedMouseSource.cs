// Stand-in for the framework core's unified mouse interface (Rewired.Interfaces.IUnifiedMouseSource).
namespace Rewired.Interfaces {
    public interface IUnifiedMouseSource {
    }
}
