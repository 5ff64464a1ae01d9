/// <summary>
/// Status codes from 0x9100 to 0xB100 that differ only in their high byte.
/// </summary>
internal enum StatusCode
{
    StatusReady = 37120,
    StatusPending = 37376,
    StatusFailed = 37632,
    StatusDenied = 40960,
    StatusRetry = 41216,
    StatusAborted = 45056,
    StatusClosed = 45312
}
