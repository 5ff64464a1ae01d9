/*
 * Sizes a native buffer for a fixed count of equal-sized device structs and keeps both numbers
 * readable.
 */
using Rewired.Utils.Classes.Data;

internal class DeviceStructBuffer : NativeBuffer {
    int _maxDevices;

    int _structSize;

    public int maxDevices {
        get {
            return _maxDevices;
        }
    }

    public int structSize {
        get {
            return _structSize;
        }
    }

    /// <summary>
    /// Capacity passed to the base is the product, e.g. 16-byte structs for 4 devices give 64.
    /// </summary>
    public DeviceStructBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
        _structSize = structSize;
        _maxDevices = maxDevices;
    }
}
