/// <summary>
/// Timer record holding start and end times, a timer and a count.
/// </summary>
internal struct TimerEntry
{
    public ulong StartTime;
    public ulong EndTime;
    public EventTimer Timer;
    public uint Count;
}
