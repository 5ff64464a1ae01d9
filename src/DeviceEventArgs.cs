/// <summary>
/// Carries the data for one core-window key event.
/// </summary>
internal struct DeviceConnectionEventArgs {
    public bool Handled;
    public DeviceSource KeyStatus;
    public VirtualKeyCode VirtualKey;
    public DeviceConnectionEventArgs(bool handled, DeviceSource keyStatus, VirtualKeyCode virtualKey) {
        Handled = handled;
        KeyStatus = keyStatus;
        VirtualKey = virtualKey;
    }
}
/// <summary>
/// EventType holds the accelerator key event type taken from the native arguments.
/// </summary>
internal struct StateEventArgs {
    public AcceleratorKeyEventType EventType;
    public bool Handled;
    public DeviceSource KeyStatus;
    public VirtualKeyCode VirtualKey;
    public StateEventArgs(AcceleratorKeyEventType eventType, bool handled, DeviceSource keyStatus, VirtualKeyCode virtualKey) {
        EventType = eventType;
        Handled = handled;
        KeyStatus = keyStatus;
        VirtualKey = virtualKey;
    }
}
