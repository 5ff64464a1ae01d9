/// <summary>
/// Value passed to ExtendedInputHub's ControllerChanged event, read from native memory; it holds
/// the same three fields as ControllerInputEvent plus a KeyMessageType.
/// </summary>
internal struct ControllerStateEvent {
    public KeyMessageType Device;
    public bool IsActive;
    public ConfigRecord Source;
    public ControllerInfo Info;

    public ControllerStateEvent(KeyMessageType w, bool x, ConfigRecord y, ControllerInfo z) {
        Device = w;
        IsActive = x;
        Source = y;
        Info = z;
    }
}
