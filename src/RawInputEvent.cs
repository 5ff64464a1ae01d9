/// <summary>
/// Base for captured raw input events, with ids drawn from one counter shared by every subclass.
/// </summary>
abstract class RawInputEvent {

    static uint nextEventId;

    public uint EventId;
    public double Timestamp;

    public void AssignNextEventId() {
        // Once the counter reaches uint.MaxValue it restarts at 0, so that value is never issued.
        EventId = nextEventId == uint.MaxValue ? (nextEventId = 0) : nextEventId++;
    }

    public override string ToString() {
        var text = "";

        text = string.Concat(new object[]
       {
            text,
            "eventId: ",
            EventId,
            "\n"
       });
        text = string.Concat(new object[]
       {
            text,
            "timestamp: ",
            Timestamp,
            "\n"
       });
        return text;
    }
}
