/*
 * Reserves one native buffer large enough for a fixed number of equal-size device structs, passing
 * their total byte size to the base.
 */
using Rewired.Utils.Classes.Data;

internal class DeviceStructBuffer : NativeBuffer {

    private int maxDevices;
    private int structSize;

    public int MaxDevices { get { return maxDevices; } }
    public int StructSize { get { return structSize; } }

    public DeviceStructBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
        this.structSize = structSize;
        this.maxDevices = maxDevices;
    }
}
