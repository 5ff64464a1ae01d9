/// <summary>
/// Base for input events that carry an id and a timestamp. AssignEventId draws ids from one static
/// counter shared by every subclass, and wraps to 0 when the counter reaches uint.MaxValue.
/// </summary>
internal abstract class InputEventBase {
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
        string text = "";
        text += "eventId: " + EventId + "\n";
        text += "timestamp: " + Timestamp + "\n";
        return text;
    }
}
