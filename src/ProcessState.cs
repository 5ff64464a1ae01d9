/// <summary>
/// Lifecycle states numbered 0 to 5, from Idle through Stopped.
/// </summary>
internal enum ProcessState
{
    Idle = 0,
    Starting = 1,
    Running = 2,
    Paused = 3,
    Stopping = 4,
    Stopped = 5
}
