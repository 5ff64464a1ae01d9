using System;


internal enum ConnectionState : int
{
    Idle = 0,
    Connecting = 1,
    Connected = 2,
    Authenticating = 3,
    Ready = 4,
    Busy = 5,
    Paused = 6,
    Closed = 7,
}
