/*
 * Base for captured input events, holding an id and a timestamp; ids come from one static counter
 * shared by every subclass instance.
 */
using Rewired;

internal abstract class InputEventBase
{
    public uint EventId;
    public double Timestamp;

    private static uint nextEventId;

    public void AssignNextEventId()
    {
        var target = this;
        uint id;
        // At uint.MaxValue the counter restarts from 0 instead of handing that value out.
        if (nextEventId != uint.MaxValue)
        {
            id = nextEventId;
            nextEventId = id + 1;
        }
        else
        {
            id = 0;
            nextEventId = id;
        }

        target.EventId = id;
    }

    public override string ToString()
    {
        return ""
               + "eventId: " + EventId + "\n"
               + "timestamp: " + Timestamp + "\n"
        ;
    }
}
