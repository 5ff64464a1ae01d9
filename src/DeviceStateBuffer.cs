/// <summary>
/// Internal class - not for public use.
/// Native buffer holding one state struct per device.
/// </summary>
internal class DeviceStateBuffer : Rewired.Utils.Classes.Data.NativeBuffer {

    /// <summary>
    /// Fixed at construction, together with the struct size, because the base buffer size is
    /// derived from both.
    /// </summary>
    private int _maxDevices;
    private int _structSize;

    /// <summary>
    /// Gets the maximum number of devices.
    /// </summary>
    public int MaxDevices {
        get {
            return _maxDevices;
        }
    }

    /// <summary>
    /// Gets the size of one device struct.
    /// </summary>
    public int StructSize {
        get {
            return _structSize;
        }
    }

    public DeviceStateBuffer(int structSize, int maxDevices)
        : base(structSize * maxDevices) {
        _structSize = structSize;
        _maxDevices = maxDevices;
    }
}
