// Stand-in for the framework core's value watcher (Utils.Classes.Utility.ValueWatcher): reads a
// value on each Update and raises ChangedEvent when it differs from the last one.
namespace Rewired.Utils.Classes.Utility {
    public abstract class ValueWatcher {
        public abstract void Update();
    }

    public class ValueWatcher<T> : ValueWatcher {
        readonly System.Func<T> getter;
        readonly bool enabled;
        public T value;
        public event System.Action<T> ChangedEvent;

        public ValueWatcher(T initialValue, System.Func<T> getter, bool enabled) {
            value = initialValue; this.getter = getter; this.enabled = enabled;
        }

        public override void Update() {
            if (!enabled || getter == null) return;
            T v = getter();
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(v, value)) return;
            value = v;
            if (ChangedEvent != null) ChangedEvent(v);
        }
    }
}
