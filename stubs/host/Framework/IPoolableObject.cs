// Stand-in for the framework core's public marker of pooled objects.
namespace Rewired.Interfaces {
    public interface IPoolableObject {
    }
}
