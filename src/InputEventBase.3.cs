/// <summary>
/// Base class for raw input events.
/// </summary>
internal abstract class InputEventBase {

    public uint EventId;
    public double Timestamp;

    private static uint nextEventId;

    /// <summary>
    /// Assigns the next sequential event id to this event.
    /// </summary>
    public void AssignNextEventId() {
        // The counter is static, so mouse and keyboard events share one id sequence. The id
        // uint.MaxValue is never handed out; the sequence wraps to 0 instead.
        if(nextEventId != uint.MaxValue) {
            EventId = nextEventId++;
        } else {
            nextEventId = 0u;
            EventId = nextEventId;
        }
    }

    public override string ToString() {
        string s = "";
        s += "eventId: " + EventId + "\n";
        s += "timestamp: " + Timestamp + "\n";
        return s;
    }

    protected InputEventBase() {
    }
}
