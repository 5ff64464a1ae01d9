/// <summary>
/// Carries the data for one connect or disconnect notification.
/// </summary>
internal struct DeviceConnectionEventArgs {
    public bool Connected;
    public DeviceSource Source;
    public VirtualKeyCode Details;
    public DeviceConnectionEventArgs(bool connected, DeviceSource source, VirtualKeyCode details) {
        Connected = connected;
        Source = source;
        Details = details;
    }
}
/// <summary>
/// Header holds the accelerator key event type taken from the native arguments.
/// </summary>
internal struct StateEventArgs {
    public AcceleratorKeyEventType Header;
    public bool Connected;
    public DeviceSource Device;
    public VirtualKeyCode Details;
    public StateEventArgs(AcceleratorKeyEventType header, bool connected, DeviceSource device, VirtualKeyCode details) {
        Header = header;
        Connected = connected;
        Device = device;
        Details = details;
    }
}
