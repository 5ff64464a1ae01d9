/// <summary>
/// Value passed to RawInputHub's press and release events: an active flag, a config record and
/// controller info.
/// </summary>
internal struct ControllerInputEvent {
    public bool IsActive;
    public ConfigRecord Source;
    public ControllerInfo Info;

    public ControllerInputEvent(bool w, ConfigRecord x, ControllerInfo y) {
        IsActive = w;
        Source = x;
        Info = y;
    }
}
