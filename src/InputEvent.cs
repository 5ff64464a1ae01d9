/*
 * Base for input events, holding an event id and a timestamp. Ids come from one static counter
 * that every event instance shares.
 */
#pragma warning disable 0219

internal abstract class InputEvent {

    public uint EventId;
    public double Timestamp;

    private static uint eventIdCounter = 0;

    public void AssignEventId() {
        uint id;
        // When the counter reaches uint.MaxValue it restarts at 0, so that value is never issued.
        if (eventIdCounter != uint.MaxValue) {
            id = eventIdCounter++;
        } else {
            id = 0;
            eventIdCounter = id;
        }
        EventId = id;
    }

    public override string ToString() {
        string text = "";

        text += "eventId: " + EventId + "\n";
        text += "timestamp: " + Timestamp + "\n";

        return text;
    }

    protected InputEvent() { }
}
