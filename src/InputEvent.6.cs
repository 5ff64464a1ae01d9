/*
 * Base for input events carrying an id and a timestamp. Ids come from one shared static counter,
 * which starts again at zero once it reaches UInt32.MaxValue.
 */
using System;

internal abstract class InputEvent {

    public uint EventId;
    public double Timestamp;
    private static uint nextEventId;

    public void AssignEventId() {
        this.EventId = (nextEventId != UInt32.MaxValue) ? nextEventId++ : (nextEventId = 0u);
    }

    public override string ToString() {
        string q = String.Empty;
        q = string.Concat(q, "eventId: ", this.EventId, "\n");
        q = string.Concat(q, "timestamp: ", this.Timestamp, "\n");
        return q;
    }
}
