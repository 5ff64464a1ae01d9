/*
 * Holds a native buffer sized for a fixed number of equal-size device structs, and keeps the
 * struct size and count it was built from.
 */
using Rewired.Utils.Classes.Data;

internal class DeviceStructBuffer : NativeBuffer {
	int maxDeviceCount;
	int structSize;

	// Properties

	public int MaxDeviceCount
	{
		get { return maxDeviceCount; }
	}

	public int StructSize
	{
		get { return structSize; }
	}

	// Lifecycle

	public DeviceStructBuffer( int structSize, int maxDevices )
		: base( structSize * maxDevices )
	{
		this.structSize = structSize;
		maxDeviceCount = maxDevices;
	}
}
