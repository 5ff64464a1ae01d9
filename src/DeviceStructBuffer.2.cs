/// <summary>
/// Reserves a native buffer of structSize times maxDevices and keeps both factors, exposed
/// read-only through StructSize and MaxDevices.
/// </summary>
internal class DeviceStructBuffer : Rewired.Utils.Classes.Data.NativeBuffer {
  private int _maxDevices;
  private int _structSize;

  public int MaxDevices => _maxDevices;
  public int StructSize => _structSize;

  public DeviceStructBuffer(
    int structSize,
    int maxDevices) :
    base(structSize * maxDevices) {
    _structSize = structSize;
    _maxDevices = maxDevices;
  }
}
