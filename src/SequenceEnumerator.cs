/// <summary>
/// Walks a sequence of ValueEntry items from the underlying enumerator. On each step that takes an
/// entry, it copies that entry's State and Value into State and Current.
/// </summary>
internal struct SequenceEnumerator<T0> : System.IDisposable {
    private EnumeratorState state;
    private T0 current;
    private System.Collections.Generic.IEnumerator<ValueEntry<T0>> source;
    private bool disposed;
    public EnumeratorState State {
        get {
            return state;
        }
    }
    public T0 Current {
        get {
            return current;
        }
    }
    /// <summary>
    /// The source enumerator is taken at construction, so a null entries argument throws here.
    /// Before the first MoveNext, State is Idle and Current is the default of T0.
    /// </summary>
    public SequenceEnumerator(System.Collections.Generic.IEnumerable<ValueEntry<T0>> entries) {
        state = EnumeratorState.Idle;
        current = default(T0);
        source = entries.GetEnumerator();
        disposed = false;
    }
    public bool MoveNext() {
        if (!source.MoveNext()) {
            return true;
        }
        ValueEntry<T0> entry = source.Current;
        state = entry.State;
        current = entry.Value;
        return false;
    }
    public void Dispose() {
        DisposeCore(true);
        System.GC.SuppressFinalize(this);
    }
    private void DisposeCore(bool disposing) {
        if (disposed) {
            return;
        }
        disposed = true;
    }
}
