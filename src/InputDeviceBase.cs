/// <summary>
/// Base for types that own a native handle: Reset releases the handle, and Dispose and the
/// finalizer both go through DisposeCore. The disposed flag makes DisposeCore release the handle at
/// most once.
/// </summary>
internal abstract class InputDeviceBase : DisposableBase, System.IDisposable {
    protected HandleValue DeviceHandle;
    private bool disposed;
    [System.Runtime.CompilerServices.SpecialName]
    public bool IsValid() {
        return DeviceHandle.HasValue;
    }
    public nint Handle {
        get {
            return DeviceHandle.Pointer;
        }
    }
    protected InputDeviceBase(HandleValue handle) {
        DeviceHandle = handle;
    }
    public virtual void Reset() {
        DeviceHandle.Release();
    }
    public virtual void Dispose() {
        DisposeCore(true);
        System.GC.SuppressFinalize(this);
    }
    ~InputDeviceBase() {
        DisposeCore(false);
    }
    /// <summary>
    /// The disposing flag is not consulted, so the finalizer path releases the handle exactly as
    /// Dispose does.
    /// </summary>
    protected virtual void DisposeCore(bool disposing) {
        if (disposed) {
            return;
        }
        Reset();
        disposed = true;
    }
}
