/// <summary>
/// Base for input events: holds a timestamp and an event id drawn from one static counter shared by
/// all subclasses.
/// </summary>
internal unsafe abstract class InputEvent {

    public uint EventId;
    public float Timestamp;

    static uint eventIdCounter = 0;

    public void AssignNextEventId() {
        // Once the counter reaches uint.MaxValue it restarts at 0 instead of incrementing, so ids
        // wrap and repeat.
        if (eventIdCounter != uint.MaxValue) {
            EventId = eventIdCounter++;
        } else {
            eventIdCounter = 0;
            EventId = eventIdCounter;
        }
    }

    public override string ToString() {
        string s = "";
        s += "eventId: " + EventId + "\n";
        s += "timestamp: " + Timestamp + "\n";
        return s;
    }
}
