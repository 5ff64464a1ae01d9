/// <summary>
/// Base for input events. AssignEventId takes ids from one static counter shared by every subclass.
/// </summary>
internal abstract class InputEventBase
{

    public uint EventId;
    public float Timestamp;

    static uint nextEventId;

    public void AssignEventId()
    {
        // uint.MaxValue is never issued; at that point the counter resets, and 0 is handed out
        // twice.
        EventId = (nextEventId == uint.MaxValue) ? (nextEventId = 0) : nextEventId++;
    }

    public override string ToString()
    {
        string result = "";

        object s = result; result = s + "eventId: " + EventId + "\n";
        object u = result; result = u + "timestamp: " + Timestamp + "\n";

        return result;
    }
}
