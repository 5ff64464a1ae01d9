// Stand-in for the framework core's object pool interface: where a pooled object returns.
namespace Rewired.Utils.Classes.Data {
    public interface IObjectPool {
        void Return(object obj);
    }
}
