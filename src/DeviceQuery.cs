using System;
using System.Collections.Generic;

/// <summary>
/// Wraps a sequence of StepResult values, copying each step's state and value into State and Value
/// as MoveNext2 advances.
/// </summary>
internal struct SequenceCursor<T> : IDisposable {

    private IterationState result;
    private T data;
    private IEnumerator<StepResult<T>> enumerator;
    private bool disposed;

    /// <summary>The current state.
    /// </summary>
    public IterationState State { get { return result; } }

    /// <summary>The current value.
    /// </summary>
    public T Value { get { return data; } }

    /// <summary>
    /// Starts in Idle with a default value; GetEnumerator runs here, so e must not be null.
    /// </summary>
    public SequenceCursor(IEnumerable<StepResult<T>> e) {
        result = IterationState.Idle;
        data = default(T);
        enumerator = e.GetEnumerator();
        disposed = false;
    }

    /// <summary>
    /// Returns true once the sequence is exhausted, the reverse of IEnumerator.MoveNext; State and
    /// Value then keep the last step.
    /// </summary>
    public bool MoveNext2() {
        if(!enumerator.MoveNext()) return true;
        StepResult<T> c = enumerator.Current;
        result = c.State;
        data = c.Value;
        return false;
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {
        // Repeated Dispose calls on the same copy do nothing.
        if(disposed) return;
        disposed = true;
        if(disposing && enumerator != null) enumerator.Dispose();
    }

}

internal struct StepResult<T> {

    public IterationState State;
    public T Value;

    public StepResult(T data, IterationState result) {
        this.Value = data;
        this.State = result;
    }

}
