/// <summary>
/// Allocates one native block sized structSize times maxDevices, and keeps both factors so callers
/// can locate and count the per-device structs within it.
/// </summary>
internal class DeviceBuffer : Rewired.Utils.Classes.Data.NativeBuffer {
    private int deviceCount;
    private int deviceStructSize;
    public int DeviceCount {
        get {
            return deviceCount;
        }
    }
    public int DeviceStructSize {
        get {
            return deviceStructSize;
        }
    }
    public DeviceBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
        deviceStructSize = structSize;
        deviceCount = maxDevices;
    }
}
