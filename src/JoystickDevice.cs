/// <summary>
/// Thin joystick wrapper over a native device handle; all of its behavior comes from
/// NativeObjectBase.
/// </summary>
internal class JoystickDevice : NativeObjectBase {
    public JoystickDevice(NativeDeviceHandle w) : base(w) { } 
}
