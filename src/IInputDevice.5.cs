/*
 * Disposable device contract with a per-loop Update, Acquire, Release, Reset, and a TryPoll that
 * reports its outcome as a bool.
 */
using System;

using Rewired;

internal interface IInputDevice : IDisposable {

    void Update(UpdateLoopType updateLoopType);
    void Acquire();
    void Release();
    void Reset();
    bool TryPoll();
}
