/// <summary>
/// Base event carrying a timestamp and an id drawn from one counter shared by every event type.
/// </summary>
internal abstract class InputEvent {
    public uint EventId;
    public float Timestamp;

    private static uint nextEventId;
    /// <summary>
    /// At uint.MaxValue the counter restarts at zero instead of overflowing.
    /// </summary>
    public void AssignEventId() { EventId = nextEventId == uint.MaxValue ? (nextEventId = 0) : nextEventId++; }

    public override string ToString() {
        string text = "";
        text = text + "eventId: " + EventId + "\n";
        return text + "timestamp: " + Timestamp + "\n";
    }
}
