using System;

/// <summary>
/// Device information passed to subscribers; usable only when IsValid holds.
/// </summary>
internal struct RawDeviceInfo {
    public IntPtr DeviceHandle;

    private IntPtr reportData;

    private int dataSize;

    public int ReportCount;

    public int ReportSize;

    /// <summary>
    /// Requires both a positive data size and a non-zero report pointer.
    /// </summary>
    internal bool IsValid {
        get {
            return dataSize > 0 && reportData != IntPtr.Zero;
        }
    }

    public IntPtr ReportData {
        get {
            return reportData;
        }
    }

    public int DataSize {
        get {
            return dataSize;
        }
    }
}
