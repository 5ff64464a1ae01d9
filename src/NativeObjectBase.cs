/*
 * Base for managed wrappers of a native device handle, providing validity checks, raw-handle
 * access and release. Dispose and the finalizer both route into Dispose13.
 */
using System;

internal abstract class NativeObjectBase : System.IDisposable, IReleasable {
    public bool IsValid() { return nativeDevice.IsValid; }
    public IntPtr DeviceHandle { get { return nativeDevice.Handle; } }

    protected NativeDeviceHandle nativeDevice;
    private bool disposed = false;

    protected NativeObjectBase(NativeDeviceHandle w) {
        nativeDevice = w;
    }

    public virtual void Release() {
        nativeDevice.Release();
    }

    public virtual void Dispose() {
        Dispose13(true);
        System.GC.SuppressFinalize(this);
    }

    ~NativeObjectBase() {
        Dispose13(false);
    }

    protected virtual void Dispose13(bool w) {
        // The disposed flag makes the Dispose path release the handle at most once, whether it is
        // reached through Dispose or the finalizer.
        if(disposed) return;

        Release();

        disposed = true;
    }
}
