// Stand-in for the framework core's growable list (Utils.Classes.Data.AList<T>): the called
// members only (_items, _count, Add, Clear, indexer).
namespace Rewired.Utils.Classes.Data {
    public class AList<T> {
        public T[] _items = new T[4];
        public int _count;

        public T this[int index] {
            get { return _items[index]; }
            set { _items[index] = value; }
        }

        public void Add(T item) {
            if (_count == _items.Length) System.Array.Resize(ref _items, _items.Length * 2);
            _items[_count++] = item;
        }

        public void Clear() {
            System.Array.Clear(_items, 0, _count);
            _count = 0;
        }
    }
}
