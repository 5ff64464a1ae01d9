using System;

/// <summary>
/// Device information passed to subscribers; usable only when IsValid holds.
/// </summary>
internal struct RawDeviceInfo {
    public IntPtr DeviceHandle;

    private IntPtr nativeHandle;

    private int availableCount;

    public int Flags;

    public int Status;

    /// <summary>
    /// Requires both a positive count and a non-zero native handle.
    /// </summary>
    internal bool IsValid {
        get {
            return availableCount > 0 && nativeHandle != IntPtr.Zero;
        }
    }

    public IntPtr NativeHandle {
        get {
            return nativeHandle;
        }
    }

    public int AvailableCount {
        get {
            return availableCount;
        }
    }
}
