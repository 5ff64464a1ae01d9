/*
 * Disposable device contract for update-loop processing, acquisition, and checking whether the
 * device is attached.
 */
using Rewired;
using System;

internal interface IUpdatableDevice : IDisposable
{
    void ProcessUpdate(UpdateLoopType updateLoop);

    void UpdateFinished();

    void Acquire();

    void Unacquire();

    bool IsAttached();
}
