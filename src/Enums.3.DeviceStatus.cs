using System;


internal enum DeviceStatus : int
{
    Unspecified = 0,
    Created = 1,
    Opened = 2,
    Configured = 3,
    Active = 4,
    Suspended = 5,
    Resumed = 6,
    Stopped = 7,
    Closed = 8,
}
