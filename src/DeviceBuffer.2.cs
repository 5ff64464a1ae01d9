/*
 * Native buffer sized for a fixed number of equal-sized device structs; e.g. 8 devices of 32 gives
 * a base size of 256.
 */
using Rewired.Utils.Classes.Data;

internal class DeviceBuffer : NativeBuffer {
	int _numElements;
	int _structSize;

	public int DeviceCount { get { return _numElements; } }
	public int StructSize { get { return _structSize; } }

	public DeviceBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
		this._structSize = structSize;
		this._numElements = maxDevices;
	}
}
