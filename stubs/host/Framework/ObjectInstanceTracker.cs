// Stand-in for the framework core's instance tracker: hands out ids (from 1) for objects so that native
// callbacks can find them again by id.
using System.Collections.Generic;

namespace Rewired.Utils.Classes.Utility {
    public class ObjectInstanceTracker {
        public static readonly ObjectInstanceTracker Default = new ObjectInstanceTracker();

        readonly Dictionary<uint, object> instances = new Dictionary<uint, object>();
        uint lastId;

        public uint Register(object instance) {
            lock (instances) {
                instances[++lastId] = instance;
                return lastId;
            }
        }

        public void Unregister(uint id) {
            lock (instances) instances.Remove(id);
        }

        public bool TryGetInstance<T>(uint id, out T instance) where T : class {
            object o;
            lock (instances) instances.TryGetValue(id, out o);
            instance = o as T;
            return instance != null;
        }
    }
}
