/// <summary>
/// Holds a start and end tick count, a timestamp tag, and a raw unsigned flag word.
/// </summary>
internal struct TimedSample {
    public ulong StartTicks;
    public ulong EndTicks;
    public TimestampInfo Tag;
    public uint Flags;
}
