/// <summary>
/// Four connection states numbered 0 to 3, with Disconnected as the default zero value.
/// </summary>
internal enum ConnectionState {
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Faulted = 3,
}
