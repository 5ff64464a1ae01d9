/// <summary>
/// Native buffer sized as structSize times maxDevices bytes, for example 24 × 64 = 1536, holding
/// device list entries.
/// </summary>
internal class RawInputDeviceList : Rewired.Utils.Classes.Data.NativeBuffer {
	private int maxDevices;
	private int structSize;

	public int MaxDevices {
		get {
			return maxDevices;
		}
	}

	public int StructSize {
		get {
			return structSize;
		}
	}

	public RawInputDeviceList(int structSize, int maxDevices) : base(structSize * maxDevices) {
		this.structSize = structSize;
		this.maxDevices = maxDevices;
	}
}
