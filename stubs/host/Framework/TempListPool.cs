// Stand-in for the framework core's pooled temporary lists (Utils.TempListPool).
using System.Collections.Generic;

namespace Rewired.Utils {
    public static class TempListPool {
        public sealed class TList<T> : System.IDisposable {
            public readonly List<T> list;
            public TList(int capacity) { list = new List<T>(capacity); }
            public void Dispose() { list.Clear(); }
        }

        public static TList<T> GetTList<T>(int capacity) { return new TList<T>(capacity); }
    }
}
