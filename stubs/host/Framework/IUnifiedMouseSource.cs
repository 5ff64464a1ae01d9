// Stand-in for the framework core's unified mouse interface (Interfaces.IUnifiedMouseSource).
namespace Rewired.Interfaces {
    public interface IUnifiedMouseSource {
    }
}
