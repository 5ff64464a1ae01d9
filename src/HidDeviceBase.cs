/// <summary>
/// Abstract base that only passes a device handle to InputDeviceBase.
/// </summary>
internal abstract class HidDeviceBase : InputDeviceBase {
	protected HidDeviceBase(HandleValue handle) : base(handle) {}
}
