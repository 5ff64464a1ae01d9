// Stand-in for the framework core's queue of fixed capacity; when full, an enqueue drops the oldest item.
namespace Rewired.Utils.Classes.Data {
    public sealed class RingBuffer<T> {
        private readonly T[] items;
        private int head, count;

        public RingBuffer(int capacity) { items = new T[capacity]; }

        public int Count { get { return count; } }

        public void Enqueue(T item) {
            if (count == items.Length) Dequeue();
            items[(head + count) % items.Length] = item;
            count++;
        }

        public T Dequeue() {
            if (count == 0) throw new System.InvalidOperationException("empty");
            T item = items[head];
            items[head] = default(T);
            head = (head + 1) % items.Length;
            count--;
            return item;
        }

        public void Clear() {
            while (count > 0) Dequeue();
            head = 0;
        }
    }
}
