/// <summary>
/// Int-backed states numbered in sequence; None is zero, so it is the default value.
/// </summary>
internal enum WorkerState : int
{
    None = 0,
    Initializing = 1,
    Ready = 2,
    Running = 3,
    Suspended = 4,
    Stopped = 5,
}
