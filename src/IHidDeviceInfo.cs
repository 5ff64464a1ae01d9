/*
 * Disposable device contract for acquire, unacquire, flush, per-loop processing and window handle
 * binding.
 */
using System;

internal interface IHidDeviceInfo : IDisposable
{
    void Process(Rewired.UpdateLoopType updateLoop);

    void Acquire();

    void Unacquire();

    void Flush();

    bool IsAcquired();

    void SetWindowHandle(nint windowHandle);
}
