/// <summary>
/// Base for input events: AssignEventId gives each event a sequential ID from one static counter
/// shared by all subclasses, restarting at zero once it reaches uint.MaxValue.
/// </summary>
internal abstract class InputEvent {
    public uint EventId;
    public float Timestamp;

    private static uint nextEventId;

    public void AssignEventId() {
        uint id;
        if (nextEventId != uint.MaxValue) {
            id = nextEventId;
            nextEventId = id + 1u;
        } else {
            id = 0u;
            nextEventId = id;
        }
        EventId = id;
    }

    public override string ToString() {
        return "eventId: " + EventId + "\n" +
               "timestamp: " + Timestamp + "\n";
    }
}
