using System;

internal class NullDevice {
    public NullDevice() { }
}

internal abstract class DeviceEventArgs : EventArgs {
    private IntPtr _deviceHandle;

    /// <summary>
    /// Leaves Device as IntPtr.Zero until it is set.
    /// </summary>
    protected DeviceEventArgs() { }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="rawInput"></param>
    internal DeviceEventArgs(ref LayoutPair rawInput) {
        // Only the header is read, so this works for any event type.
        Device = rawInput.Header.DeviceHandle;
    }

    /// <summary>
    /// Gets/sets the device handle.
    /// </summary>
    public IntPtr Device {
        get { return _deviceHandle; }
        set { _deviceHandle = value; }
    }
}
