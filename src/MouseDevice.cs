/// <summary>
/// Mouse wrapper over a native handle; release and validity logic live in NativeObjectBase.
/// </summary>
internal class MouseDevice : NativeObjectBase {
    public MouseDevice(NativeDeviceHandle w) : base(w) { } 
}
