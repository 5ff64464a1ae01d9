/// <summary>
/// Keyboard wrapper that adds nothing to NativeObjectBase beyond its type.
/// </summary>
internal class KeyboardDevice : NativeObjectBase {
    public KeyboardDevice(NativeDeviceHandle w) : base(w) { } 
}
