
internal enum ConnectionState2
{
    Idle = 0,
    Connecting = 1,
    Connected = 2
}
