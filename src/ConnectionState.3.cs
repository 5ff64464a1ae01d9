/// <summary>
/// Connection status codes, numbered zero to two: disconnected, connecting, or faulted.
/// </summary>
internal enum ConnectionState
{
    Disconnected = 0x00,
    Connecting = 0x01,
    Faulted = 0x02
}
