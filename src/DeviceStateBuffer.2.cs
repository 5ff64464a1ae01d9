/*
 * Wraps a native buffer sized for a fixed number of equally sized device-state structs; for
 * example, structSize 32 and maxDevices 4 ask the base for 128.
 */
using Rewired.Utils.Classes.Data;

internal class DeviceStateBuffer : NativeBuffer {
    #region Private Members

    private int _maxDevices;
    private int _structSize;

    #endregion

    #region Public Properties

    public int MaxDevices { get { return _maxDevices; } }
    public int StructSize { get { return _structSize; } }

    #endregion

    public DeviceStateBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
        _structSize = structSize;
        _maxDevices = maxDevices;
    }
}
