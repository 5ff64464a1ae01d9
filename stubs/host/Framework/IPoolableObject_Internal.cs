// Stand-in for the framework core's pooled-object interface: the pool an object belongs to, and how it clears.
namespace Rewired.Utils.Classes.Data {
    public interface IPoolableObject_Internal {
        IObjectPool pool { get; set; }
        void Clear();
    }
}
