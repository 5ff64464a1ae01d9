/// <summary>
/// Sizes one unmanaged block from the base class as structSize times maxDevices bytes, keeping both
/// factors so callers can find each device's slot.
/// </summary>
internal class DeviceStructBuffer : Rewired.Utils.Classes.Data.NativeBuffer
{
	private int deviceCount;

	private int structSize;

	public int DeviceCount
	{
		get
		{
			return this.deviceCount;
		}
	}

	public int StructSize
	{
		get
		{
			return this.structSize;
		}
	}

	public DeviceStructBuffer(int structSize, int maxDevices) : base(structSize * maxDevices)
	{
		this.structSize = structSize;
		this.deviceCount = maxDevices;
	}
}
