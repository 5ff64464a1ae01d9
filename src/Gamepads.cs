/// <summary>
/// Declares four thin gamepad types that add nothing to InputDeviceBase. Each constructor only
/// passes its handle to the base, which then owns its release.
/// </summary>
internal class XInputGamepad : InputDeviceBase {
    public XInputGamepad(HandleValue handle) : base(handle) {
    }
}
internal class HidGamepad : InputDeviceBase {
    public HidGamepad(HandleValue handle) : base(handle) {
    }
}
internal class DirectInputGamepad : InputDeviceBase {
    public DirectInputGamepad(HandleValue handle) : base(handle) {
    }
}
internal class RawInputGamepad : InputDeviceBase {
    public RawInputGamepad(HandleValue handle) : base(handle) {
    }
}
