// Stand-in for the framework core's thread-safe object pool: Get() hands out a free object (or creates one),
// Return() clears it and keeps it for the next Get().
using System.Collections.Generic;

namespace Rewired.Utils.Classes.Data {
    public sealed class ThreadSafeObjectPool<T> : IObjectPool where T : class {
        private readonly Stack<T> free = new Stack<T>();
        private readonly System.Func<T> create;
        private readonly System.Action<T> onReturn;

        public ThreadSafeObjectPool(int initialSize, System.Func<T> create, System.Action<T> onReturn) {
            this.create = create;
            this.onReturn = onReturn;
            for (int i = 0; i < initialSize; i++) free.Push(New());
        }

        private T New() {
            T item = create();
            IPoolableObject_Internal poolable = item as IPoolableObject_Internal;
            if (poolable != null) poolable.pool = this;
            return item;
        }

        public T Get() {
            lock (free) {
                if (free.Count > 0) return free.Pop();
            }
            return New();
        }

        public void Return(object obj) {
            T item = obj as T;
            if (item == null) return;
            IPoolableObject_Internal poolable = item as IPoolableObject_Internal;
            if (poolable != null) poolable.Clear();
            if (onReturn != null) onReturn(item);
            lock (free) free.Push(item);
        }
    }
}
